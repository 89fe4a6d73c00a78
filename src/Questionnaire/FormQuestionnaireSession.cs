/*
 * Runs one patient questionnaire over the node graph of a FormQuestionnaireDefinition: it checks
 * each answer, picks the next node and renders a tab-separated text summary. Submit checks an
 * answer against the current node, stores a trimmed copy keyed by node id, and then extends or
 * cuts the visited route. Back only moves the position, so earlier answers stay until a different
 * answer replaces them and drops the tail of the route. Any change to answers, consent or
 * preferences clears PatientConfirmed, and only Confirm sets it again once the route has reached a
 * terminal. Summary and AnswerText read the stored answers in route order and decide for each node
 * which lines appear and which count as denied complaints.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ANNA;

/// <summary>Client-side validation for the patient-facing standard questions.</summary>
public static class FormMeasurements
{
    /// <summary>
    /// Node 3 gets the range 100 to 230 with 175 as its start value, and every other id falls back
    /// to 30 to 300 with 80. Validate enforces these ranges only for ids 3 and 6.
    /// </summary>
    public static decimal Minimum(long node) => node == 3L ? 100 : 30;
    public static decimal Maximum(long node) => node == 3L ? 230 : 300;
    public static decimal Initial(long node) => node == 3L ? 175 : 80;
    /// <summary>
    /// The de-DE culture is tried first, then the invariant one. For example, "72,5" parses as 72.5
    /// under de-DE. "72.5" fails there because thousands separators are not allowed, and it then
    /// parses as 72.5 under the invariant culture.
    /// </summary>
    public static bool TryValue(string text, out decimal value) =>
        decimal.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.GetCultureInfo("de-DE"), out value) ||
        decimal.TryParse(text, System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture, out value);
}

/// <summary>
/// One patient-facing questionnaire session.
/// </summary>
public sealed class FormQuestionnaireSession
{
    /// <summary>
    /// Node ids in the order they were visited. It can hold one more id than has been answered,
    /// namely the node now waiting at Position.
    /// </summary>
    private readonly List<long> route = new();
    /// <summary>
    /// Answers keyed by node id. Entries for nodes that are no longer on the route are removed by
    /// Submit.
    /// </summary>
    private readonly Dictionary<long, FormAnswer> answers = new();

    public FormQuestionnaireSession(FormQuestionnaireDefinition definition, bool complaintsOnly = false)
    {
        Definition = definition;
        ComplaintsOnly = complaintsOnly;
        // Every session starts with the start node at Position 0.
        route.Add(definition.StartNodeId);
    }

    public Guid Id { get; } = Guid.NewGuid();
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.Now;
    public bool ComplaintsOnly { get; }
    public FormPatient Patient { get; set; } = new("", "", "", "");
    public PracticePreferences Preferences { get; private set; } = new();
    public PrivacyConsent? Consent { get; private set; }
    public bool IncludeUnremarkableFindings { get; set; }
    public FormQuestionnaireDefinition Definition { get; }
    public IReadOnlyList<long> Route => route.AsReadOnly();
    public IReadOnlyDictionary<long, FormAnswer> Answers => answers;
    public int Position { get; private set; }
    /// <summary>
    /// Position goes past the end of the route only when Submit reaches a terminal, so Current is
    /// then null.
    /// </summary>
    public bool IsComplete => Position >= route.Count;
    public bool PatientConfirmed { get; private set; }
    public FormQuestion? Current => !IsComplete ? Definition.Node(route[Position]) : null;
    /// <summary>
    /// After Back this returns the answer stored earlier, so a form can be prefilled with it.
    /// </summary>
    public FormAnswer? CurrentAnswer => Current is { } q && answers.TryGetValue(q.Id, out var a) ? a : null;

    /// <summary>
    /// Stores the answer for Current and moves to the next node. It throws
    /// InvalidOperationException when the questionnaire is already complete, ArgumentException for
    /// an invalid answer and InvalidDataException for an inconsistent graph.
    /// </summary>
    public void Submit(FormAnswer answer)
    {
        var previous = Current ?? throw new InvalidOperationException("Der Fragebogen ist bereits abgeschlossen.");
        Validate(previous, answer);
        // A new or changed answer makes the later route invalid. For example, with route [1,5,7,9]
        // at Position 2, a different answer for 7 cuts the route to [1,5,7] and removes the answer
        // for 9. An equivalent answer keeps the tail.
        if (!answers.TryGetValue(previous.Id, out var old) || !answer.Equivalent(old))
        {
            foreach (var id in route.Skip(Position + 1)) answers.Remove(id);
            route.RemoveRange(Position + 1, route.Count - Position - 1);
            PatientConfirmed = false;
        }
        // The stored copy has trimmed text and fresh arrays and dictionaries, so later changes to
        // the caller's answer object do not reach the session.
        answers[previous.Id] = answer with
        {
            Text = answer.Text.Trim(),
            OtherComplaints = answer.OtherComplaints.Trim(),
            Selected = answer.SelectedFields.ToArray(),
            Values = answer.FieldValues.ToDictionary(x => x.Key, x => x.Value.Trim())
        };
        // Only an answered "jn" No with no other complaints takes NextFalse. Yes, Unknown, Skipped
        // and a No with other complaints all follow NextTrue.
        var next = previous.Kind == "jn" && answer.State == FormAnswerState.Answered &&
                   answer.Yes == false && answer.OtherComplaints.Trim().Length == 0
            ? previous.NextFalse : previous.NextTrue;
        // Medikamentenplan vorhanden → Nein-Zweig nehmen.
        // Der Plan enthält die Medikamente bereits.
        if (answer.MedicationPlanAvailable) next = previous.NextFalse;
        // Sind die Leistungs-Checkboxen alle mit Nein quittiert, gibt es nichts
        // anzugeben — die Nachfragen entfallen.
        var activityQs = Definition.Nodes.Where(n => n.ActivityQuestion).ToArray();
        // This is computed after the current answer has been stored, so the node being answered
        // counts. With no activity questions in the definition, nothing is skipped.
        bool activityAllDenied = activityQs.Length > 0 && activityQs.All(n =>
            answers.TryGetValue(n.Id, out var a) && a.State == FormAnswerState.Answered && a.Yes == false);
        // Follows NextTrue past each chain of nodes marked SkipIfNoActivity and stops at the first
        // node that is not marked, or at a terminal.
        while (!Definition.IsTerminal(next) && Definition.Node(next.Value).SkipIfNoActivity && activityAllDenied)
            next = Definition.Node(next.Value).NextTrue;
        // Reaching a terminal marks the session complete while the route stays as it is.
        if (Definition.IsTerminal(next)) { Position = route.Count; return; }
        // Refuses to revisit a node already on the route up to here, which keeps a cyclic
        // definition from looping.
        if (route.Take(Position + 1).Contains(next.Value))
            throw new InvalidDataException("Der Fragebogen verweist auf eine bereits beantwortete Frage.");
        // When an equivalent answer left the tail in place, the next stored node must match the
        // branch computed now.
        if (Position + 1 < route.Count && route[Position + 1] != next)
            throw new InvalidDataException("Die gespeicherte Fragenfolge passt nicht zur Antwort.");
        // An id is added only at the end of the route. Otherwise the existing next entry is
        // reused.
        if (Position + 1 == route.Count) route.Add(next.Value);
        Position++;
    }

    /// <summary>
    /// Rejects inconsistent combinations before anything is stored, throwing ArgumentException with
    /// a message that can be shown to the patient.
    /// </summary>
    private void Validate(FormQuestion question, FormAnswer answer)
    {
        if (answer.MedicationPlanAvailable)
        {
            // A medication plan is accepted only on a node that offers it and only together with
            // the Unknown state.
            if (!question.OffersMedicationPlan || answer.State != FormAnswerState.Unknown)
                throw new ArgumentException("Die Angabe zum Medikamentenplan passt nicht zur Antwort.");
        }
        if (!Enum.IsDefined(answer.State)) throw new ArgumentException("Bitte eine Antwort auswählen.");
        // Other complaints are capped at 6000 characters and allowed only on complaint nodes,
        // unless the session is complaints-only.
        if (answer.OtherComplaints.Length > 6000 ||
            (!ComplaintsOnly && !question.AsksComplaints && answer.OtherComplaints.Trim().Length > 0))
            throw new ArgumentException("Die Angabe zu anderen Beschwerden passt nicht zu dieser Frage.");
        // Skipped, Unknown and NoneApply must carry no content. NoneApply is valid only on "node"
        // and "auswahl" questions.
        if (answer.State != FormAnswerState.Answered)
        {
            if (answer.Yes is not null || !string.IsNullOrWhiteSpace(answer.Text) || answer.SelectedFields.Length != 0 ||
                answer.FieldValues.Count != 0)
                throw new ArgumentException("Die Antwort enthält widersprüchliche Angaben.");
            if (answer.State == FormAnswerState.NoneApply && question.Kind is not ("node" or "auswahl"))
                throw new ArgumentException("Diese Antwort passt nicht zu der Frage.");
            return;
        }
        // && binds tighter than ||: a "jn" answer needs Yes or No and must have no text,
        // selections or field values.
        if (question.Kind == "jn" && answer.Yes is null || question.Kind == "jn" &&
            (answer.Text.Length != 0 || answer.SelectedFields.Length != 0 || answer.FieldValues.Count != 0))
            throw new ArgumentException("Bitte Ja, Nein oder Weiß ich nicht auswählen.");
        if (question.Kind is "text" or "eingabe" or "zahl")
        {
            // Text kinds accept empty text when other complaints are given.
            if (string.IsNullOrWhiteSpace(answer.Text) && answer.OtherComplaints.Trim().Length == 0 ||
                answer.Text.Length > 6000 || answer.Yes is not null ||
                answer.SelectedFields.Length != 0 || answer.FieldValues.Count != 0)
                throw new ArgumentException("Bitte eine Angabe eintragen oder Keine Angabe wählen.");
        }
        // Ids 3 and 6 are range-checked with the fixed limits for every kind except "zahl", which
        // uses the node's own bounds below.
        if (question.Kind != "zahl" && question.Id is 3L or 6L &&
            (!FormMeasurements.TryValue(answer.Text.Trim(), out var measurement) ||
             measurement < FormMeasurements.Minimum(question.Id) || measurement > FormMeasurements.Maximum(question.Id)))
            throw new ArgumentException(question.Id == 3L
                ? "Bitte eine Körpergröße zwischen 100 und 230 cm eingeben."
                : "Bitte ein Gewicht zwischen 30 und 300 kg eingeben.");
        if (question.Kind == "zahl" && (!FormMeasurements.TryValue(answer.Text.Trim(), out var number) ||
            number < question.Minimum || number > question.Maximum))
            throw new ArgumentException("Bitte einen Wert innerhalb des zulässigen Bereichs eingeben.");
        if (question.Kind is "node" or "auswahl")
        {
            // Only fields defined for this node are valid. "check" fields go in SelectedFields,
            // and "eingabe" and "eo" fields go in FieldValues with non-blank values of at most
            // 6000 characters.
            var fields = Definition.FieldsFor(question.Id).ToDictionary(f => f.Id);
            if (answer.Yes is not null || answer.Text.Length != 0 ||
                answer.SelectedFields.Distinct().Count() != answer.SelectedFields.Length ||
                answer.SelectedFields.Any(id => !fields.TryGetValue(id, out var f) || f.Kind != "check") ||
                answer.FieldValues.Any(v => !fields.TryGetValue(v.Key, out var f) || f.Kind is not ("eingabe" or "eo") ||
                    string.IsNullOrWhiteSpace(v.Value) || v.Value.Length > 6000))
                throw new ArgumentException("Die Auswahl passt nicht zu den angebotenen Feldern.");
            // Something must be chosen: a field, a value or other complaints.
            if (answer.SelectedFields.Length == 0 && answer.FieldValues.Count == 0 && answer.OtherComplaints.Trim().Length == 0)
                throw new ArgumentException("Bitte etwas auswählen, Nichts davon oder Weiß ich nicht wählen.");
            // "auswahl" needs exactly one checked field. Zero is allowed only when other
            // complaints are given.
            if (question.Kind == "auswahl" && answer.SelectedFields.Length != 1 &&
                !(answer.SelectedFields.Length == 0 && answer.OtherComplaints.Trim().Length > 0))
                throw new ArgumentException("Bitte genau eine Antwort auswählen.");
        }
    }

    public void Back()
    {
        // Back keeps all answers and the route. Only Submit with a different answer discards the
        // tail.
        if (Position == 0) return;
        Position--;
        PatientConfirmed = false;
    }

    /// <summary>
    /// Needs a complete route. Patient details are validated except in complaints-only sessions.
    /// </summary>
    public void Confirm()
    {
        if (!IsComplete) throw new InvalidOperationException("Bitte den Fragebogen zuerst abschließen.");
        if (!ComplaintsOnly) Patient.Validate();
        PatientConfirmed = true;
    }

    public void Unconfirm() => PatientConfirmed = false;

    public void SetConsent(PrivacyConsent value)
    {
        // The number of choices must equal PracticePrivacy.Choices. The array is copied so the
        // stored consent does not change with the caller's array.
        if (value.Choices.Length != PracticePrivacy.Choices.Length)
            throw new ArgumentException("Unvollständige Einwilligungsauswahl.");
        PatientConfirmed = false;
        Consent = value with { Choices = value.Choices.ToArray() };
    }

    public void SetPreferences(PracticePreferences preferences)
    {
        if (!Enum.IsDefined(preferences.Services))
            throw new ArgumentException("Ungültige Auswahl zu den Praxiswünschen.");
        // Record value equality clears confirmation only when the preferences actually change.
        if (Preferences != preferences) PatientConfirmed = false;
        Preferences = preferences;
    }

    /// <summary>
    /// Adds other complaints after the main answer. A "jn" Yes with "Husten" gives "Ja; Sonstiges:
    /// Husten", while Unknown with "Husten" gives only "Sonstiges: Husten".
    /// </summary>
    public string AnswerText(long id)
    {
        var label = PrimaryAnswerText(id);
        return answers.TryGetValue(id, out var a) && a.OtherComplaints.Length > 0
            ? (a.State == FormAnswerState.Answered && (a.Yes.HasValue || a.Text.Length > 0 || a.SelectedFields.Length > 0 || a.FieldValues.Count > 0)
                ? label + "; "
                : "") + "Sonstiges: " + a.OtherComplaints
            : label;
    }

    private string PrimaryAnswerText(long id)
    {
        if (!answers.TryGetValue(id, out var a)) return "Noch nicht beantwortet";
        // The plan is checked before the states because a plan answer always carries the Unknown
        // state.
        if (a.MedicationPlanAvailable) return "Medikamentenplan vorhanden";
        if (a.State == FormAnswerState.Skipped) return "Keine Angabe";
        if (a.State == FormAnswerState.Unknown) return "Weiß ich nicht";
        if (a.State == FormAnswerState.NoneApply) return "Nichts davon ausgewählt";
        var node = Definition.Node(id);
        if (node.Kind == "jn") return a.Yes == true ? "Ja" : "Nein";
        if (node.Kind is not ("node" or "auswahl")) return a.Text + (node.Kind == "zahl" && node.Unit.Length > 0 ? " " + node.Unit : "");
        // Lists fields in the definition's order, not in the order they were selected, and adds ":
        // value" to input fields.
        return string.Join("; ", Definition.FieldsFor(id)
            .Where(f => a.SelectedFields.Contains(f.Id) || a.FieldValues.ContainsKey(f.Id))
            .Select(f => FormQuestionnaireDefinition.Plain(f.Label) + (a.FieldValues.TryGetValue(f.Id, out var v) ? ": " + v : "")));
    }

    /// <summary>
    /// Builds a tab-separated report: a header, patient data, answers grouped by category, practice
    /// wishes, denied complaints and, if given, consent.
    /// </summary>
    public string Summary()
    {
        var sb = new StringBuilder(ComplaintsOnly ? "Voranamnese (Fragebogen)\r\n" : "Anamnese für neue Patienten\r\n");
        sb.AppendLine(IsComplete ? "Fragebogen abgeschlossen" : "Fragebogen noch nicht abgeschlossen");
        sb.AppendLine(PatientConfirmed ? "Angaben vom Patienten bestätigt" : "Patientenangaben · noch nicht bestätigt");
        // In complaints-only sessions the patient block appears only when some patient field has
        // been set.
        if (!ComplaintsOnly || Patient != new FormPatient("", "", "", ""))
            foreach (var (label, value) in new[] { ("Vorname", Patient.FirstName), ("Nachname", Patient.LastName), ("Geburtsdatum", Patient.BirthDate), ("Geschlecht", Patient.Sex) })
                sb.AppendLine(label + ": " + (string.IsNullOrWhiteSpace(value) ? "Keine Angabe" : value.Trim()));
        sb.AppendLine();
        sb.AppendLine("Bereich\tAngaben");
        // Only answered nodes on the current route appear, in route order, so answers left beyond
        // an abandoned position are ignored. A row counts as denied when a complaint node was
        // answered No or NoneApply with no other complaints, or when
        // AnamnesisOutput.IsDeniedComplaint flags its text.
        var rows = route.Where(answers.ContainsKey).Where(IncludeInSummary).Select(Definition.Node)
            .SelectMany(n => SummaryLines(n).Select(text => new { n.Category, Text = text,
                Denied = n.AsksComplaints && ((answers[n.Id].Yes == false || answers[n.Id].State == FormAnswerState.NoneApply) && answers[n.Id].OtherComplaints.Length == 0 ||
                    AnamnesisOutput.IsDeniedComplaint(text)) }))
            .ToArray();
        // Categories appear in the order they are first met, and the category label is printed
        // only on its first row.
        foreach (var group in rows.Where(e => !e.Denied).GroupBy(n => FormQuestionnaireDefinition.Plain(n.Category)))
        {
            var first = true;
            foreach (var row in group)
            {
                // Whitespace, including line breaks, is collapsed so that each entry stays on one
                // table line.
                sb.AppendLine((first ? group.Key : "") + "\t• " + Regex.Replace(row.Text, @"\s+", " ").Trim());
                first = false;
            }
        }
        if (!ComplaintsOnly)
        {
            sb.AppendLine("Praxiswünsche\t• Gesundheitsleistungen: " + Preferences.Services switch {
                HealthServiceChoice.InsuredOnly => "Ich möchte nur diejenigen Leistungen in Anspruch nehmen, die medizinisch notwendig sind und von meiner Krankenkasse erstattet werden.",
                HealthServiceChoice.AdditionalInformation => "Ich möchte optimal behandelt werden. Bitte informieren Sie mich deshalb unverbindlich über ergänzende Gesundheitsleistungen, die für mich geeignet und medizinisch sinnvoll sind, auch wenn Sie über das Leistungsspektrum meiner Krankenkasse hinausgehen.",
                _ => "Keine Angabe"
            });
            sb.AppendLine("\t• Internetnutzung: " + (Preferences.InternetUse == true ? "Ja" : Preferences.InternetUse == false ? "Nein" : "Keine Angabe"));
        }
        // All denied rows go into one section whose heading appears on the first row only.
        foreach (var row in rows.Where(e => e.Denied).Select((entry, i) => new { i, entry }))
            sb.AppendLine((row.i == 0 ? "Verneinte Beschwerden" : "") + "\t• " + FormQuestionnaireDefinition.Plain(row.entry.Category) + ": " + Regex.Replace(row.entry.Text, @"\s+", " ").Trim());
        if (!ComplaintsOnly && Consent is not null) sb.AppendLine().AppendLine(Consent.Report());
        // Removes the trailing line break left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Produces the lines for one node. It is called only for nodes that passed IncludeInSummary.
    /// </summary>
    private IEnumerable<string> SummaryLines(FormQuestion node)
    {
        var a = answers[node.Id];
        if (a.MedicationPlanAvailable) { yield return "Medikamentenplan vorhanden."; yield break; }
        bool hasOther = a.OtherComplaints.Length > 0;
        // Skipped, Unknown, NoneApply or No produce one line: the other complaints if any,
        // otherwise a denial or the plain answer.
        if (a.State != FormAnswerState.Answered || a.Yes == false)
        {
            if (hasOther) yield return "Sonstiges: " + a.OtherComplaints;
            else yield return node.AsksComplaints ? "Beschwerden verneint." : node.MainText + " — " + AnswerText(node.Id);
            yield break;
        }
        // A "jn" Yes whose Yes branch leads to a distinct node that was answered and included
        // yields nothing, because the follow-up node gives the details.
        if (node.Kind == "jn" && a.Yes == true && node.NextTrue is { } next && next != node.NextFalse &&
            answers.ContainsKey(next) && IncludeInSummary(next)) yield break;
        if (node.Kind is "node" or "auswahl")
        {
            foreach (var field in Definition.FieldsFor(node.Id))
            {
                if (a.SelectedFields.Contains(field.Id)) yield return FormQuestionnaireDefinition.Plain(field.Label);
                else if (a.FieldValues.TryGetValue(field.Id, out var value)) yield return FormQuestionnaireDefinition.Plain(field.Label) + ": " + value;
            }
            if (hasOther) yield return "Sonstiges: " + a.OtherComplaints;
            yield break;
        }
        // A "jn" complaint node reaching this line had a Yes that was not followed up in the
        // summary.
        yield return node.Kind == "jn" && node.AsksComplaints ? "Beschwerden angegeben; keine näheren Angaben." : node.MainText + " — " + AnswerText(node.Id);
    }

    /// <summary>
    /// Plan answers and other complaints always appear. Unknown and Skipped never appear, and No or
    /// NoneApply appear only when unremarkable findings are requested.
    /// </summary>
    private bool IncludeInSummary(long id)
    {
        var a = answers[id];
        if (a.MedicationPlanAvailable) return true;
        if (a.OtherComplaints.Length > 0) return true;
        if (a.State is FormAnswerState.Unknown or FormAnswerState.Skipped) return false;
        if (a.State == FormAnswerState.NoneApply || a.Yes == false) return IncludeUnremarkableFindings;
        // Text that AnamnesisOutput.IsNegativeOnly judges to be only negative is treated like an
        // unremarkable finding. Empty text, such as on a "jn" Yes, is kept.
        return a.Text.Length == 0 || !AnamnesisOutput.IsNegativeOnly(a.Text) || IncludeUnremarkableFindings;
    }
}
