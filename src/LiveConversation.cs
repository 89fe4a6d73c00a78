/*
 * Collects the patient's and assistant's transcribed turns in order and watches assistant text for
 * three fixed phrases: one that starts a summary, one that ends the intake and one that hands the
 * patient to staff. A patient turn is opened with BeginAnswer, filled through Append, and can be
 * dropped again with RemoveEmptyOrCommand. AddAssistant records each assistant turn, pulls out the
 * summary text and may mark the conversation complete. EndPrematurely completes it from outside.
 * SourceText renders every non-blank turn as a labelled transcript.
 */
using System.Text.RegularExpressions;

namespace ANNA;

/// One transcribed turn of the conversation, spoken either by the patient or by the assistant.
public sealed class LiveConversationTurn(string role)
{
    public string Role { get; } = role;
    public string Text { get; private set; } = "";

    public void Append(string fragment)
    {
        // The check runs before concatenation, so Text never exceeds 12,000 characters; an
        // oversized fragment is rejected whole and nothing is appended.
        if (Text.Length + fragment.Length > 12_000)
            throw new IOException("Der Gesprächsabschnitt ist zu lang. Bitte den Test pausieren.");
        Text += fragment;
    }
}

/// Temporary, non-destructive Realtime transcript.
public sealed class LiveConversation
{
    public const string SummaryOpening = "Ich fasse Ihre Angaben zusammen";
    public const string Closing = "Die Voranamnese ist jetzt abgeschlossen";
    public const string Handoff = "Bitte sprechen Sie jetzt persönlich das Praxis-Team an";
    private readonly List<LiveConversationTurn> turns = [];
    private readonly System.Text.StringBuilder conclusion = new();
    public IReadOnlyList<LiveConversationTurn> Turns => turns.AsReadOnly();
    public string Summary { get; private set; } = "";
    public string InterruptionReason { get; private set; } = "";
    public string SummarySource { get; private set; } = "ki";
    public bool IsComplete { get; private set; }
    public bool HandoffRequired { get; private set; }
    public int AnswerCount => turns.Count(t => t.Role == "user" && !string.IsNullOrWhiteSpace(t.Text));

    public LiveConversationTurn BeginAnswer()
    {
        if (IsComplete) throw new InvalidOperationException("Das Gespräch ist bereits abgeschlossen.");
        // The cap of 150 counts assistant turns as well as patient turns.
        if (turns.Count >= 150) throw new IOException("Die Befragung ist ungewöhnlich lang. Bitte das Praxis-Team ansprechen.");
        var turn = new LiveConversationTurn("user"); turns.Add(turn); return turn;
    }
    public void RemoveEmptyOrCommand(LiveConversationTurn? turn) { if (turn is not null) turns.Remove(turn); }
    public void AddAssistant(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        var assistant = new LiveConversationTurn("assistant"); assistant.Append(text.Trim()); turns.Add(assistant);
        // Once the opening phrase has appeared, every later assistant text is collected even
        // without it, so a summary spread over several turns is captured.
        if (Contains(text, SummaryOpening) || conclusion.Length > 0) conclusion.AppendLine(text.Trim());
        // The compound assignment makes the handoff flag sticky: a later turn without the phrase
        // cannot clear it.
        HandoffRequired |= Contains(text, Handoff);
        var closing = Contains(text, Closing) || Contains(conclusion.ToString(), Closing);
        if (!closing && !HandoffRequired) return;
        var rendered = conclusion.ToString().Trim();
        var opening = rendered.IndexOf(SummaryOpening, StringComparison.OrdinalIgnoreCase);
        if (opening >= 0)
        {
            // Example: "Ich fasse Ihre Angaben zusammen: Husten seit drei Tagen. Die Voranamnese
            // ist jetzt abgeschlossen" becomes "Husten seit drei Tagen.", with punctuation and
            // whitespace after the opening stripped.
            rendered = rendered[(opening + SummaryOpening.Length)..].TrimStart('.', ':', ' ', '\r', '\n');
            var end = rendered.IndexOf(Closing, StringComparison.OrdinalIgnoreCase);
            if (end >= 0) rendered = rendered[..end].Trim();
        }
        // A closing without handoff fails when the opening is missing, the summary is under 15
        // characters or no patient answer exists; IsComplete then stays false and all turns are
        // kept.
        if (closing && !HandoffRequired && (opening < 0 || rendered.Length < 15 || AnswerCount == 0))
            throw new IOException("Die Sprach-KI hat das Gespräch ohne vollständige Zusammenfassung beendet. Die Originalantworten bleiben erhalten.");
        // With a handoff but no opening phrase, the conversation still completes, with an empty
        // summary.
        Summary = opening >= 0 ? rendered : "";
        IsComplete = true;
    }
    public bool Interrupted { get; private set; }
    public DateTimeOffset? InterruptedAt { get; private set; }
    public void EndPrematurely(string summary, string reason)
    {
        Interrupted = true;
        InterruptionReason = reason;
        // A repeated interruption keeps the first timestamp.
        InterruptedAt ??= DateTimeOffset.Now;
        // Without a supplied summary, the source becomes "wortlaut" and the summary lists each
        // non-blank patient answer as a bullet.
        SummarySource = string.IsNullOrWhiteSpace(summary) ? "wortlaut" : "ki";
        Summary = string.IsNullOrWhiteSpace(summary)
            ? "Dokumentierte Patientenangaben (keine KI-Zusammenfassung verfügbar):\n" +
              (AnswerCount > 0 ? string.Join("\n", turns.Where(t => t.Role == "user" && !string.IsNullOrWhiteSpace(t.Text)).Select(t => "• " + t.Text.Trim())) : "Keine Patientenantwort aufgezeichnet.")
            : summary.Trim();
        IsComplete = true;
        HandoffRequired = true;
    }
    public bool Summarizing => conclusion.Length > 0;
    public static bool Contains(string text, string phrase) => text.Contains(phrase, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Counts as a request when there is a question mark or a German "tell/describe/report/say"
    /// phrasing followed by "Sie".
    /// </summary>
    public static bool RequestsAnswer(string text) => text.Contains('?') || Regex.IsMatch(text, @"\b(?:erzählen|beschreiben|berichten|sagen)\s+Sie\b", RegexOptions.IgnoreCase);
    public string SourceText(string assistantName = "ANNA")
    {
        var builder = new System.Text.StringBuilder();
        foreach (var turn in turns.Where(t => !string.IsNullOrWhiteSpace(t.Text)))
        {
            // Each turn is followed by a blank line; the final Trim removes the trailing one.
            builder.AppendLine((turn.Role == "user" ? "Patient/in: " : assistantName + ": ") + turn.Text.Trim()); builder.AppendLine();
        }
        return builder.ToString().Trim();
    }
}
