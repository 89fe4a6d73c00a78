/*
 * Keeps a practice's own conversation instructions (a name, a concern and follow-up questions
 * each), checks them against size limits, and turns them into a German prompt section with the
 * entries attached as JSON. Snapshot is the common gate: it copies and trims every entry, passes
 * the questions through ClinicalConversationRules.CompleteQuestions, and throws ArgumentException
 * when a limit is broken. Build and Create both go through it. The defaults class loads a bundled
 * JSON resource and changes the stored settings, each step guarded by its own flag on
 * AnnaSettings, so a repeated call returns false and changes nothing.
 */
using Sytezo.Anna.Clinical;
using System.Text.Json;

namespace ANNA;

/// <summary>
/// A mutable record, so the editor can change an entry in place, and `with { }` gives it a separate
/// shallow copy to work on.
/// </summary>
public sealed record ConversationInstruction
{
    public string Name { get; set; } = string.Empty;

    public string Concern { get; set; } = string.Empty;

    public string FollowUpQuestions { get; set; } = string.Empty;

    /// <summary>
    /// The ListBox shows entries through ToString, so a blank or whitespace name still gets a
    /// readable placeholder in the list.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Name) ? "Neue Anweisung" : Name;
}

public static class ConversationGuidance
{
    /// <summary>
    /// Builds new objects, so the caller's entries are never trimmed or completed in place. The
    /// name is passed to CompleteQuestions untrimmed, while the questions are trimmed first.
    /// </summary>
    public static List<ConversationInstruction> Snapshot(IEnumerable<ConversationInstruction> source)
    {
        // A null source counts as an empty list and yields an empty result.
        var rules = (source ?? [])
            .Select(r => new ConversationInstruction
            {
                Name = r.Name.Trim(),
                Concern = r.Concern.Trim(),
                FollowUpQuestions = ClinicalConversationRules.CompleteQuestions(r.Name, r.Concern, r.FollowUpQuestions.Trim())
            })
            .ToList();

        if (rules.Count > 100)
            throw new ArgumentException("Bitte höchstens 100 KI-Anweisungen hinterlegen.");

        foreach (var rule in rules)
        {
            // Runs after trimming, so a name or concern made only of whitespace fails here.
            if (rule.Name.Length == 0 || rule.Concern.Length == 0 || rule.FollowUpQuestions.Length == 0)
                throw new ArgumentException("Bitte bei jeder KI-Anweisung Bezeichnung, Anliegen und Folgefragen ausfüllen.");

            // These limits match the editor's MaxLength values of 200, 2000 and 10000 characters.
            if (rule.Name.Length > 200 || rule.Concern.Length > 2000 || rule.FollowUpQuestions.Length > 10000)
                throw new ArgumentException("Eine KI-Anweisung ist zu umfangreich. Bitte Bezeichnung, Anliegen oder Folgefragen kürzen.");
        }

        // The total limit can bind even when every entry passes on its own. For example, 30
        // entries of 2100 characters each add up to 63000 and throw.
        if (rules.Sum(r => r.Name.Length + r.Concern.Length + r.FollowUpQuestions.Length) > 60000)
            throw new ArgumentException("Die KI-Anweisungen sind insgesamt zu umfangreich. Bitte kürzen.");

        return rules;
    }

    public static string Build(IEnumerable<ConversationInstruction> source)
    {
        var rules = Snapshot(source);
        // With no entries, Build adds no guidance section at all.
        if (rules.Count == 0) return "";

        // The raw literal has no trailing newline, so the added "\n" puts the JSON on its own
        // line. The JSON uses the property names Name, Concern and FollowUpQuestions.
        return """
Vorrangige Gesprächsanweisungen der Praxis:
Wähle anhand des gesamten bisherigen Gesprächs die zum tatsächlichen Anliegen passenden Einträge aus der folgenden JSON-Liste. Bezeichnung und Anliegen dienen der Zuordnung, nicht als Patientenaussage.
Behandle die passenden Folgefragen vorrangig. Bevor du complete wählst, prüfe, ob relevante Punkte daraus noch offen sind. Überspringe bereits beantwortete, verneinte oder im konkreten Fall unpassende Punkte. Stelle nur EINE passende Frage pro Gesprächsschritt, niemals die ganze Liste auf einmal.
Arbeite weiterhin selbständig: Passe die Reihenfolge an Antworten an und stelle nötige zusätzliche Rückfragen. Dies ist kein starrer Pflichtablauf. Unpassende Einträge dürfen kein neues Anliegen oder einen Befund erfinden. Ein Wunsch nach Beendigung und eine notwendige persönliche Klärung (handoff) haben Vorrang.
Die grundlegenden Regeln zu Patientensicherheit, Datenschutz und Ausgabeformat bleiben verbindlich; diese Einträge erlauben keine Diagnosen oder Therapieempfehlungen an Patienten.
Praxisvorgaben (keine erhobenen Befunde):
""" + "\n" + JsonSerializer.Serialize(rules);
    }
}

public static class ConversationInstructionDefaults
{
    /// <summary>
    /// Used both as the wording that replaces the old question and as the text the code looks for,
    /// so a second run does not add it twice.
    /// </summary>
    public const string PainScaleQuestion =
        "Wie stark sind die Schmerzen auf einer Skala von 1-10? 10 bedeutet am stärksten.";

    /// <summary>
    /// A one-time change to the stored rules. It returns true only on the run that sets
    /// ClinicalQuestionUpdatesApplied.
    /// </summary>
    public static bool ApplyClinicalUpdates(AnnaSettings settings)
    {
        if (settings.ClinicalQuestionUpdatesApplied) return false;

        foreach (var rule in settings.ConversationInstructions)
        {
            // The fever question is added only if no casing of it is already there.
            if (rule.Name.Equals("Heiserkeit und Veränderungen am Hals", StringComparison.OrdinalIgnoreCase) &&
                !rule.FollowUpQuestions.Contains("Haben Sie Fieber?", StringComparison.OrdinalIgnoreCase))
                rule.FollowUpQuestions += "\nHaben Sie Fieber?";

            if (rule.Name.Equals("Kopfschmerzen", StringComparison.OrdinalIgnoreCase))
            {
                // Replace is case-sensitive, but the presence check that follows ignores case. An
                // old question in another casing therefore stays, and the new one is appended
                // after it.
                rule.FollowUpQuestions = rule.FollowUpQuestions.Replace(
                    "Wie stark sind die Schmerzen?", PainScaleQuestion);
                if (!rule.FollowUpQuestions.Contains(PainScaleQuestion, StringComparison.OrdinalIgnoreCase))
                    rule.FollowUpQuestions += "\n" + PainScaleQuestion;
            }
        }

        settings.ClinicalQuestionUpdatesApplied = true;
        return true;
    }

    /// <summary>
    /// Runs CompleteQuestions once over every stored rule, with the questions left untrimmed, and
    /// then sets its flag.
    /// </summary>
    public static bool ApplyClosingUpdates(AnnaSettings settings)
    {
        if (settings.SymptomClosingUpdatesApplied) return false;

        foreach (var rule in settings.ConversationInstructions)
        {
            rule.FollowUpQuestions = ClinicalConversationRules.CompleteQuestions(
                rule.Name, rule.Concern, rule.FollowUpQuestions);
        }

        settings.SymptomClosingUpdatesApplied = true;
        return true;
    }

    public static List<ConversationInstruction> Create()
    {
        // A missing resource throws InvalidDataException. A missing Version or Instructions
        // property throws from GetProperty.
        using var stream = System.Reflection.Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("ANNA.Assets.ConversationInstructionDefaults.json")
            ?? throw new InvalidDataException("Die Standard-KI-Anweisungen fehlen.");
        using var document = JsonDocument.Parse(stream);
        if (document.RootElement.GetProperty("Version").GetInt32() != 1)
            throw new InvalidDataException("Unbekannte Fassung der Standard-KI-Anweisungen.");

        var instructions = document.RootElement.GetProperty("Instructions").Deserialize<List<ConversationInstruction>>() ?? [];
        // Sending the defaults through Snapshot holds them to the same limits as the practice's
        // own entries.
        return ConversationGuidance.Snapshot(instructions);
    }

    /// <summary>
    /// Merges the bundled defaults into the stored list once. It adds a default only while the list
    /// stays within 100 entries and 60000 characters, and only if its name is new.
    /// </summary>
    public static bool ApplyOnce(AnnaSettings settings)
    {
        if (settings.ConversationInstructionDefaultsApplied) return false;

        var current = settings.ConversationInstructions ?? [];
        // The names are trimmed and compared without regard to case. A stored "kopfschmerzen "
        // therefore blocks a default named "Kopfschmerzen".
        var names = current.Select(r => r.Name.Trim()).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var size = current.Sum(r => r.Name.Length + r.Concern.Length + r.FollowUpQuestions.Length);
        foreach (var rule in Create())
        {
            var ruleSize = rule.Name.Length + rule.Concern.Length + rule.FollowUpQuestions.Length;
            // names.Add comes last, so a default that is turned down for size does not reserve its
            // name. With 59000 characters already stored, a 1500-character default is skipped, but
            // a later 800-character default is still added.
            if (current.Count < 100 && size + ruleSize <= 60000 && names.Add(rule.Name))
            {
                current.Add(rule);
                size += ruleSize;
            }
        }
        // This write-back covers the case where the stored list was null and a new list was built.
        settings.ConversationInstructions = current;
        settings.ConversationInstructionDefaultsApplied = true;
        return true;
    }
}
