/*
 * Classifies German patient statements with regular expressions and handles the saving of finished
 * records. AnamnesisOutput decides whether a line denies a single complaint and whether a reply is
 * purely negative. AnamnesisResponsePolicy detects clarification requests and wraps a fixed
 * correction instruction into a repair request object. AnamnesisSave runs configured local and
 * network saves and joins their outcomes into one status text.
 */
using System.Text.RegularExpressions;

namespace ANNA;

internal static class AnamnesisOutput
{
    /// <summary>
    /// Checks run in order: contrast words reject, non-symptom topics such as medication reject,
    /// and "X verneint" accepts even with "und" ("Husten und Fieber verneint" is true). After that,
    /// lists reject, a symptom stem is required, and the text must be a "kein…/ohne…" form ("• Kein
    /// Fieber." is true, "Kein Fieber und kein Husten" is false).
    /// </summary>
    internal static bool IsDeniedComplaint(string text)
    {
        string value = text.Trim().TrimStart('•', '-', ' ').TrimEnd('.', '!', '?').Trim();
        if (Regex.IsMatch(value, @"\b(?:aber|jedoch|sondern|außer|ausser|bis auf|dafür)\b", RegexOptions.IgnoreCase)) return false;
        if (Regex.IsMatch(value, @"\b(?:Medikamente|Medikation|Vorerkrankungen|Allergien|Veränderung|Änderung|Besserung|Verschlechterung|Zunahme|Abnahme|Behandlung|Maßnahmen|Mittel|Einnahme)\b", RegexOptions.IgnoreCase)) return false;
        if (Regex.IsMatch(value, @"^(?:[\p{L}\s/-]+\s+(?:werden |wird |wurden |wurde |sind |ist )?verneint|Beschwerden verneint)$", RegexOptions.IgnoreCase)) return true;
        if (value.Contains(',') || value.Contains(';') || Regex.IsMatch(value, @"\b(?:und|oder)\b", RegexOptions.IgnoreCase)) return false;
        if (!Regex.IsMatch(value, @"(?:beschwerden|symptom|schmerz|fieber|atemnot|husten|schnupfen|übelkeit|erbrechen|durchfall|verstopfung|schwindel|taubheit|kribbeln|lähmung|schwellung|ausschlag|juckreiz|blutung|heiserkeit|schluck|ohrgeräusch|sehstörung|müdigkeit|erschöpfung|schlaf|angst|unruhe|herzrasen|herzstolpern)", RegexOptions.IgnoreCase)) return false;
        return Regex.IsMatch(value, @"^(?:(?:kein(?:e|en|em|er|es)?|ohne)\s+[\p{L}\s/-]+|(?:ich habe|es besteht|es bestehen)\s+kein(?:e|en|em|er|es)?\s+[\p{L}\s/-]+)$", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Returns true only when the whole reply is a negative answer; "Nein, aber manchmal Kopfweh"
    /// fails at the contrast check.
    /// </summary>
    internal static bool IsNegativeOnly(string text)
    {
        string value = text.Trim().TrimEnd('.', '!', '?').Trim();
        if (Regex.IsMatch(value, @"\b(?:aber|jedoch|sondern|außer|ausser|bis auf)\b", RegexOptions.IgnoreCase)) return false;
        // A single clause such as "Nein, ich habe keine Allergien" is accepted here; sentence
        // punctuation or "und" sends the text to the fixed list below.
        if (!Regex.IsMatch(value, @"[.;!?]|\bund\b", RegexOptions.IgnoreCase)
            && Regex.IsMatch(value, @"^(?:nein[, ]+)?(?:ich habe|ich nehme|es gibt|es bestehen)\s+kein(?:e|en|em|er|es)?\s+[\p{L}\p{N} /()–-]+$", RegexOptions.IgnoreCase)) return true;
        // Otherwise only fixed short forms pass, e.g. "nein danke", "keine bekannten Allergien",
        // "nichts davon", "alles in Ordnung".
        return Regex.IsMatch(value,
            @"^(?:nein(?:[,;]?\s+(?:danke|gar nicht|überhaupt nicht|nichts(?: dergleichen| davon| weiter(?:es)?)?|keine(?: weiteren)? Beschwerden|das habe ich nicht|ich habe (?:das|keine Beschwerden) nicht|ich rauche nicht|sie bleiben im Rücken))?|" +
            @"keine(?: bekannten| regelmäßigen| weiteren)? (?:Beschwerden|Vorerkrankungen|Medikamente|Allergien|Unverträglichkeiten)|" +
            @"nichts(?: davon| dergleichen)?|alles (?:unauffällig|in Ordnung)|unauffällig)$",
            RegexOptions.IgnoreCase);
    }
}

public static class AnamnesisResponsePolicy
{
    public const string RepairInstruction = "Korrektur des letzten Gesprächsschritts: Die vorige Ausgabe wurde nicht an die Person ausgegeben.\r\n" +
        "Führe ausschließlich die Voranamnese in der Praxis fort. Beantworte eine letzte Patientenrückfrage zuerst kurz und einfach: Erläutere die Bedeutung deiner eigenen Frage oder den Ablauf. Wiederhole die letzte Frage nicht wortgleich. Ansonsten höchstens EINE kurze, konkrete, noch unbeantwortete Anamnesefrage.\r\n" +
        "Keine medizinische Deutung, keine möglichen Ursachen, keine Diagnose oder Behandlung, keine KI-Selbstauskunft und keine allgemeinen Arztbesuchs- oder Haftungshinweise.\r\n" +
        "Kurze Erläuterungen zur eigenen Frage sind bei Rückfragen erlaubt, medizinische Deutungen und Empfehlungen bleiben verboten. Falls die Person beenden wollte, fasse nur ihre tatsächlich genannten Angaben zusammen und verwende die festgelegten Abschlussformulierungen.";

    // Every generated response is accepted.
    public static bool Accept(string text, string patientReply = "") => true;

    /// <summary>
    /// Case-insensitive, so any text containing '?' counts, as do stems like "versteh" or
    /// "wiederholen".
    /// </summary>
    public static bool IsClarificationRequest(string text) =>
        Regex.IsMatch(text, @"\?|was (meinen|bedeutet|heißt)|wie meinen|versteh|erklär|erläut|wie soll ich|noch einmal|nochmal|wiederholen", RegexOptions.IgnoreCase);

    public static bool RepeatsClarification(string text, string patientReply, string lastQuestion) => false;

    /// <summary>
    /// Builds an anonymous object holding one user message, whose only content part is
    /// RepairInstruction, and retry = true.
    /// </summary>
    public static object Repair() => new
    {
        repair = new
        {
            messages = new[]
            {
                new { role = "user", content = new[] { new { text = RepairInstruction } } }
            },
            retry = true
        }
    };
}

public static class AnamnesisSave
{
    /// <summary>
    /// The local save runs only with an export directory set, and the network save only when
    /// enabled with a directory. A null result from either callback yields the "already present" or
    /// "already started" message. Expected failures become messages, others propagate, and the
    /// messages are joined by blank lines.
    /// </summary>
    public static async Task<string> RunAsync(AnnaSettings settings, AnamnesisRecord record, Func<string?> local, Func<Task<string?>> network)
    {
        var messages = new List<string>();
        if (!string.IsNullOrWhiteSpace(settings.ConversationExportDirectory))
        {
            try { messages.Add(local() is { } path ? "Lokal gespeichert: " + path : "Lokale Datei unverändert vorhanden."); }
            catch (Exception ex) when (Expected(ex)) { messages.Add("Lokales Speichern fehlgeschlagen. Bitte Zielordner und Berechtigungen prüfen."); }
        }
        if (settings.NetworkTransfer.Enabled && !string.IsNullOrWhiteSpace(settings.NetworkTransfer.Directory))
        {
            try
            {
                // The throw is caught by the filter below, so an incomplete record reports a
                // network failure without calling network().
                if (!record.Complete) throw new InvalidOperationException("Bitte die Anamnese vor der Netzwerkübertragung abschließen.");
                messages.Add(await network() is { } path ? "Im Netzwerkordner gespeichert: " + path : "Netzwerkübertragung bereits gestartet. Abschluss siehe Statusanzeige.");
            }
            catch (Exception ex) when (Expected(ex)) { messages.Add("Speichern im Netzwerkordner fehlgeschlagen. " + WindowsNetworkAccess.ErrorMessage(ex)); }
        }
        if (messages.Count == 0) messages.Add("Kein Ausgabeordner eingerichtet. Bitte unter Einstellungen einen lokalen Ordner oder Netzwerkordner angeben.");
        messages.Add("Die Anamnese bleibt im lokalen verschlüsselten Archiv gespeichert.");
        return string.Join(Environment.NewLine + Environment.NewLine, messages);
    }

    /// <summary>
    /// Decides which failures are reported as messages in RunAsync instead of propagating.
    /// </summary>
    private static bool Expected(Exception ex) => ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or System.Security.SecurityException;
}
