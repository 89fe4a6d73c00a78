/*
 * Runs a patient interview one question at a time. The patient answers the current question, and
 * then an externally produced decision either appends one follow-up question or ends the session.
 * Submit and Apply alternate: Submit answers the question at Position and advances it, and Apply
 * accepts a decision only when Version equals the caller's expectedVersion. Every mutating step
 * increments Version, so a decision built from an older Context is rejected. A LiveConversation
 * can replace the question list, and Summary then prints its transcript instead of the grouped
 * answers.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ANNA;

/// <summary>
/// Snapshot handed to the decision maker; Turns lists the answers to the questions before Position,
/// in question order, and Version must be passed back to Apply unchanged.
/// </summary>
public sealed record InterviewContext(int Version, Answer[] Turns, string? RejectedQuestion = null, InterviewMode Mode = InterviewMode.PreAnamnesis, string[]? AddressedTopics = null, bool EndRequested = false);

public sealed class InterviewSession
{
    /// <summary>
    /// Arguments are id, section, text and topic id; the empty topic id means answering this
    /// question never marks a new-patient topic as addressed.
    /// </summary>
    public static readonly Question Opening = new("reason", "Anlass", "Was führt Sie zu uns?", "");
    public static readonly string[] Sections = {
        "Beschwerden und Verlauf",
        "Begleitbeschwerden",
        "Vorgeschichte",
        "Medikamente",
        "Allergien und Unverträglichkeiten",
        "Bisherige Maßnahmen",
        "Anliegen",
        "Ergänzungen"
    };

    public Guid Id { get; } = Guid.NewGuid();
    public InterviewMode Mode { get; }
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.Now;
    /// <summary>
    /// Short display code printed in the summary header, made from the first six hex digits of Id.
    /// </summary>
    public string Code => Id.ToString("N")[..6].ToUpperInvariant();
    /// <summary>
    /// Grows only through Apply and shrinks only through Back; every question before Position has
    /// an entry in Answers, which Context relies on when it indexes Answers directly.
    /// </summary>
    readonly List<Question> questions;
    public IReadOnlyList<Question> Questions => questions.AsReadOnly();
    public Question FirstQuestion => questions[0];
    public int Position { get; private set; }
    public int Version { get; private set; }
    public bool IsComplete { get; private set; }
    public bool HandoffRequired { get; private set; }
    public bool PatientConfirmed { get; private set; }
    public bool EndRequested { get; private set; }
    public bool IncludeUnremarkableFindings { get; set; }
    public bool TeamRequested { get; private set; }
    public LiveConversation? Live { get; private set; }
    /// <summary>
    /// Counts live answers once a LiveConversation exists, because the question list is then no
    /// longer used.
    /// </summary>
    public bool HasAnswers => Live is null ? Answers.Count > 0 : Live.AnswerCount > 0;
    /// <summary>
    /// Creates the live conversation on first call and returns the same instance afterwards.
    /// </summary>
    public LiveConversation UseLive() => Live ??= new LiveConversation();
    public void CompleteLive()
    {
        // Completion must first be confirmed by the live conversation; a handoff also raises
        // TeamRequested, and the |= never clears an earlier request.
        if (Live?.IsComplete != true)
            throw new InvalidOperationException("Die Sprach-KI hat den Abschluss noch nicht bestätigt.");
        IsComplete = true;
        HandoffRequired = Live.HandoffRequired;
        TeamRequested |= HandoffRequired;
        Version++;
    }
    /// <summary>
    /// True when every question is answered and the session is still open, which is the only state
    /// in which Apply accepts a decision.
    /// </summary>
    public bool NeedsDecision => !IsComplete && Position >= questions.Count;
    public Question? Current => IsComplete || Position >= questions.Count ? null : questions[Position];
    public InterviewContext Context(string? rejectedQuestion = null) =>
        new(Version, questions.Take(Position).Select(q => Answers[q.Id]).ToArray(), rejectedQuestion, Mode, AddressedTopics, EndRequested);
    public Dictionary<string, Answer> Answers { get; } = new(StringComparer.Ordinal);
    /// <summary>
    /// Rejects mode values outside the enum; new-patient sessions start with the profile's opening
    /// question instead of Opening.
    /// </summary>
    public InterviewSession(InterviewMode mode = InterviewMode.PreAnamnesis)
    {
        if (!Enum.IsDefined(mode)) throw new ArgumentException("Unbekannte Anamneseart.");
        Mode = mode;
        questions = [mode == InterviewMode.NewPatient ? NewPatientProfile.Opening : Opening];
    }
    /// <summary>
    /// Answers the current question and advances Position; any change clears PatientConfirmed,
    /// because a confirmation covers only the answers it saw.
    /// </summary>
    public void Submit(string text, AnswerState state = AnswerState.Answered)
    {
        var question = Current ?? throw new InvalidOperationException("Bitte zuerst die nächste KI-Frage abwarten.");
        if (!Enum.IsDefined(state)) throw new ArgumentException("Ungültiger Antwortstatus.");
        text = text.Trim();
        if (state == AnswerState.Answered && string.IsNullOrWhiteSpace(text)) throw new ArgumentException("Es wurde keine Antwort erkannt.");
        // The 6000-character limit applies to the trimmed text, so surrounding whitespace does not
        // count.
        if (text.Length > 6000) throw new ArgumentException("Bitte in kürzeren Sätzen antworten.");
        // A typed end phrase in new-patient mode is stored as Stopped with its text kept, and it
        // blocks further Ask decisions.
        if (Mode == InterviewMode.NewPatient && state == AnswerState.Answered && IsEndRequest(text))
        {
            state = AnswerState.Stopped;
            EndRequested = true;
        }
        // Skipped and NotUnderstood answers store an empty text even if text was given; Answered
        // and Stopped keep it.
        Answers[question.Id] = new(question.Id, question.Text, question.Section,
            state, state is AnswerState.Answered or AnswerState.Stopped ? text : "", question.TopicId);
        Position++;
        Version++;
        PatientConfirmed = false;
    }
    /// <summary>
    /// Matches whole normalized answers only; for example, "Bitte beenden!" becomes "BITTEBEENDEN"
    /// and matches, but "Bitte beenden, danke" does not.
    /// </summary>
    static bool IsEndRequest(string text) => Normalized(text) is "BEFRAGUNGBEENDEN" or "GESPRÄCHBEENDEN" or "BITTEBEENDEN" or
        "ICHMÖCHTEDIEBEFRAGUNGBEENDEN" or "ICHMÖCHTEDIEBEFRAGUNGJETZTBEENDEN" or "ICHMÖCHTEDASGESPRÄCHBEENDEN" or
        "ICHMÖCHTEAUFHÖREN" or "ICHMÖCHTENICHTWEITERANTWORTEN";
    /// <summary>
    /// Applies Unicode normalization, uppercases with invariant rules and strips every character
    /// that is not a letter or digit, so punctuation, spaces and case do not affect comparisons.
    /// </summary>
    static string Normalized(string text) => Regex.Replace(text.Normalize().ToUpperInvariant(), @"[^\p{L}\p{N}]", "");
    /// <summary>
    /// Treats two questions as repeats when their normalized forms are equal or within an edit
    /// distance of one twelfth of the longer length. For example, lengths 48 and 46 give a
    /// tolerance of 4, so at most 4 edits are allowed. Strings shorter than 20 characters must
    /// match exactly.
    /// </summary>
    static bool NearlySameQuestion(string first, string second)
    {
        var left = Normalized(first);
        var right = Normalized(second);
        if (left == right) return true;
        var length = Math.Max(left.Length, right.Length);
        var tolerance = length / 12;
        // Cheap early exit: if the lengths already differ by more than the tolerance, the edit
        // distance must too.
        if (length < 20 || Math.Abs(left.Length - right.Length) > tolerance) return false;
        // Two-row Levenshtein table; the initial row is the distance from an empty left prefix to
        // each right prefix.
        var previous = Enumerable.Range(0, right.Length + 1).ToArray();
        var current = new int[right.Length + 1];
        for (var row = 1; row <= left.Length; row++)
        {
            current[0] = row;
            for (var column = 1; column <= right.Length; column++)
                current[column] = Math.Min(Math.Min(current[column - 1] + 1, previous[column] + 1), previous[column - 1] + (left[row - 1] == right[column - 1] ? 0 : 1));
            (previous, current) = (current, previous);
        }
        return previous[right.Length] <= tolerance;
    }
    public void Apply(InterviewDecision decision, int expectedVersion)
    {
        // The version check comes first, so a stale decision is refused even if its content would
        // be valid.
        if (Version != expectedVersion)
            throw new InvalidOperationException("Der Gesprächsstand hat sich geändert. Die veraltete KI-Antwort wird nicht übernommen.");
        if (!NeedsDecision) throw new InvalidOperationException("Eine neue KI-Frage kann erst nach der Patientenantwort übernommen werden.");
        if (!Enum.IsDefined(decision.Action)) throw new InvalidDataException("Unbekannte KI-Aktion.");
        if (Mode == InterviewMode.NewPatient && EndRequested && decision.Action == InterviewAction.Ask)
            throw new InvalidDataException("Der Beendigungswunsch erlaubt keine weitere automatische Frage.");
        if (decision.Action == InterviewAction.Ask)
        {
            var text = decision.Question.Trim();
            // An Ask must be trimmed to 8–420 characters, contain no control characters, end with
            // its only question mark, and use a section allowed for the mode.
            if (text.Length is < 8 or > 420 || text.Any(char.IsControl) || !text.EndsWith('?') ||
                text.Count(c => c == '?') != 1 || !NewPatientProfile.SectionsFor(Mode).Contains(decision.Section))
                throw new InvalidDataException("Die KI hat keine einzelne gültige Rückfrage geliefert.");
            // New-patient follow-ups must name a known topic whose section matches, and must not
            // ask about current complaints.
            if (Mode == InterviewMode.NewPatient &&
                (NewPatientProfile.Find(decision.TopicId)?.Section != decision.Section || NewPatientProfile.AsksCurrentComplaints(text)))
                throw new InvalidDataException("Die Frage passt nicht zur Neupatienten-Anamnese ohne aktuelle Beschwerden.");
            if (Mode != InterviewMode.NewPatient && decision.TopicId.Length > 0)
                throw new InvalidDataException("Unpassende Themenzuordnung für die Voranamnese.");
            // The comparison covers every stored question, including the opening one and
            // follow-ups not yet answered.
            if (questions.Any(q => NearlySameQuestion(q.Text, text))) throw new InvalidDataException("Die KI hat eine bereits gestellte Frage wiederholt.");
            // Caps the list at 60 questions, so a decision maker that keeps asking eventually
            // stops the session with an error.
            if (questions.Count >= 60) throw new InvalidOperationException("Die Befragung dauert ungewöhnlich lange. Bitte das Praxis-Team ansprechen.");
            // The random id keeps Answers keys distinct even when the same topic is asked again.
            questions.Add(new("followup-" + Guid.NewGuid().ToString("N"), decision.Section, text, decision.TopicId));
        }
        else
        {
            // Complete and Handoff must carry no question, section or topic, so an ambiguous
            // decision is rejected.
            if (decision.Question.Length != 0 || decision.Section.Length != 0 || decision.TopicId.Length != 0)
                throw new InvalidDataException("Der KI-Abschluss ist nicht eindeutig.");
            // In new-patient mode, Complete is refused while topics remain open unless an end was
            // requested; Handoff is still allowed.
            if (Mode == InterviewMode.NewPatient && decision.Action == InterviewAction.Complete && !EndRequested && RemainingTopics.Length != 0)
                throw new InvalidDataException("Es sind noch Themen des Anamnesebogens offen. Bitte einen offenen Bereich aufgreifen.");
            IsComplete = true;
            HandoffRequired = decision.Action == InterviewAction.Handoff;
            if (HandoffRequired) TeamRequested = true;
        }
        Version++;
    }
    /// <summary>
    /// Steps back one answer and reopens the session. For example, with four questions and Position
    /// 3, Position becomes 2, the answers to questions 2 and 3 are removed, and question 3 is
    /// dropped, so question 2 is current again.
    /// </summary>
    public void Back()
    {
        if (Position > 0) Position--;
        foreach (var question in questions.Skip(Position)) Answers.Remove(question.Id);
        if (questions.Count > Position + 1) questions.RemoveRange(Position + 1, questions.Count - Position - 1);
        IsComplete = HandoffRequired = PatientConfirmed = false;
        // Recomputed from the surviving answers, so undoing the Stopped answer also withdraws the
        // end request; TeamRequested is left as it was.
        EndRequested = Answers.Values.Any(answer => answer.State == AnswerState.Stopped);
        Version++;
    }
    public void Confirm()
    {
        // Confirmation is possible only after completion; Submit, Back and RequestTeam all clear
        // it again.
        if (!IsComplete) throw new InvalidOperationException("Die Befragung ist noch nicht beendet.");
        PatientConfirmed = true;
    }
    public void RequestTeam()
    {
        // Clears confirmation so the printed summary shows the patient has not confirmed since the
        // team was called.
        TeamRequested = true;
        PatientConfirmed = false;
    }
    public string Summary()
    {
        var text = new StringBuilder();
        // Header and status lines come first; HandoffRequired takes precedence over a plain team
        // request.
        text.AppendLine($"{NewPatientProfile.Title(Mode)} · Sitzung {Code}");
        text.AppendLine(StartedAt.ToString("dd.MM.yyyy HH:mm"));
        text.AppendLine("Patientenangaben · ärztlich noch nicht geprüft");
        text.AppendLine(PatientConfirmed ? "Angaben vom Patienten bestätigt." : "Angaben vom Patienten noch nicht bestätigt.");
        if (HandoffRequired)
            text.AppendLine("Befragung zur persönlichen Klärung an das Praxis-Team übergeben; keine Ferndiagnose.");
        else if (TeamRequested)
            text.AppendLine("Praxis-Team wurde am Gerät angefordert; keine Fernbenachrichtigung.");
        if (!IsComplete) text.AppendLine("Befragung noch nicht abgeschlossen.");
        if (Mode == InterviewMode.NewPatient)
        {
            text.AppendLine($"Vorlage: {NewPatientProfile.Source} · Abschnitt Aktuelle Beschwerden nicht abgefragt.");
            if (EndRequested) text.AppendLine("Auf Wunsch vorzeitig beendet; offene Angaben bleiben unbekannt.");
        }
        if (Mode == InterviewMode.ComplaintGuided)
        {
            text.AppendLine("Beschwerdehilfe aus anamnese / anamnesefelder · flexible Orientierung, kein Pflicht-Fragenkatalog.");
        }
        // A live session returns early with its summary and transcript, skipping the question list
        // and the line-ending normalization at the end.
        if (Live is not null)
        {
            if (Live.Interrupted)
            {
                text.AppendLine("Gespräch vorzeitig beendet");
                text.AppendLine($"Zeitpunkt: {Live.InterruptedAt?.ToString("dd.MM.yyyy HH:mm:ss")} · Grund: {Live.InterruptionReason}");
            }
            if (Live.Summary.Length > 0)
            {
                text.AppendLine();
                text.AppendLine("Zusammenfassung:");
                text.AppendLine(TabularSummary.Format(Live.Summary));
            }
            text.AppendLine();
            text.AppendLine("Gesprächsverlauf · erkannter Wortlaut:");
            text.AppendLine(Live.SourceText("Anamneseassistenz"));
            return text.ToString();
        }
        // Lists only questions that have an answer; answered entries that contain only negative
        // findings are left out unless IncludeUnremarkableFindings is set, while skipped, unclear
        // or stopped entries always appear. Sections appear in the order of their first question.
        foreach (var group in questions.Where(q => Answers.TryGetValue(q.Id, out var answer) &&
            (answer.State != AnswerState.Answered || IncludeUnremarkableFindings || !AnamnesisOutput.IsNegativeOnly(answer.Text)))
            .GroupBy(q => q.Section))
        {
            text.AppendLine();
            text.AppendLine(group.Key + ":");
            foreach (var question in group)
            {
                // Non-answered states get a fixed note; answered text is quoted, with carriage
                // returns removed and later lines indented by two spaces so they stay inside the
                // bullet.
                if (!Answers.TryGetValue(question.Id, out var answer)) text.AppendLine($"• {question.Text} — Noch nicht beantwortet.");
                else if (answer.State == AnswerState.Skipped) text.AppendLine($"• {question.Text} — Übersprungen; keine Aussage erhoben.");
                else if (answer.State == AnswerState.NotUnderstood) text.AppendLine($"• {question.Text} — Antwort unklar; bitte persönlich nachfragen.");
                else if (answer.State == AnswerState.Stopped) text.AppendLine($"• {question.Text} — Beendigung gewünscht; keine Antwort erhoben.");
                else text.AppendLine($"• {question.Text}\n  „{answer.Text.Replace("\r", "").Replace("\n", "\n  ")}“");
            }
        }
        // RemainingTopics is always empty outside new-patient mode, so this block is printed only
        // there.
        if (RemainingTopics.Length != 0)
        {
            text.AppendLine();
            text.AppendLine("Noch nicht angesprochene Themen:");
            foreach (var topic in RemainingTopics) text.AppendLine("• " + topic.Question);
        }
        // Converts every line ending to the platform newline.
        return text.ToString().Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
    }
    /// <summary>
    /// Topic ids from answers that are not Stopped, without duplicates; a topic answered only with
    /// an end request stays open.
    /// </summary>
    public string[] AddressedTopics => Answers.Values
        .Where(answer => answer.State != AnswerState.Stopped && answer.TopicId.Length > 0)
        .Select(answer => answer.TopicId).Distinct().ToArray();
    /// <summary>
    /// Keeps the profile's topic order, so open topics print in questionnaire order.
    /// </summary>
    public IntakeTopic[] RemainingTopics => Mode != InterviewMode.NewPatient ? []
        : NewPatientProfile.Topics.Where(topic => !AddressedTopics.Contains(topic.Id)).ToArray();
    /// <summary>
    /// Builds demonstration sessions through the normal Submit and Apply path with the current
    /// Version, so every validation rule applies to the sample data.
    /// </summary>
    public static InterviewSession Example(InterviewMode mode = InterviewMode.PreAnamnesis)
    {
        if (mode == InterviewMode.NewPatient)
        {
            string[] answers =
            [
                "Erika Beispiel.", "14. Mai 1980.", "Ich arbeite im Büro.", "Die Telefonnummer teile ich dem Team persönlich mit.", "Ich möchte keine E-Mail-Adresse angeben.",
                "Ja, ich wünsche einen Check-up.", "Ja, ich bringe den Impfpass mit.", "Ja, ich möchte erinnert werden.",
                "168 Zentimeter.", "68 Kilogramm.", "Beruflich sitze ich überwiegend.",
                "Dreimal pro Woche jeweils 30 Minuten Spaziergang.", "Nein, ich rauche nicht.", "Selten ein Glas Wein, etwa einmal pro Woche.",
                "Mein Vater hat Bluthochdruck; weitere familiäre Erkrankungen sind mir nicht bekannt.", "Keine bekannten Vorerkrankungen.",
                "Penicillin verursachte früher einen Hautausschlag.", "Einmal jährlich bei der Frauenärztin.", "Blinddarmoperation 2004.",
                "Keine regelmäßigen Medikamente.", "Bitte nur Kassenleistungen.", "Ja, ich nutze das Internet."
            ];
            var sample = new InterviewSession(mode);
            // Topic 0 is the opening question, which is already current, and answers[i] pairs with
            // Topics[i], so the array needs at least as many entries as Topics.
            for (var i = 0; i < NewPatientProfile.Topics.Length; i++)
            {
                if (i > 0)
                {
                    var topic = NewPatientProfile.Topics[i];
                    sample.Apply(new(InterviewAction.Ask, topic.Question, topic.Section, topic.Id), sample.Version);
                }
                sample.Submit(answers[i]);
            }
            // Completion succeeds only because the loop addressed every topic; otherwise Apply
            // would refuse it.
            sample.Apply(new(InterviewAction.Complete, "", "", ""), sample.Version);
            return sample;
        }
        // Non-new-patient sample: an opening answer, three follow-ups with empty topic ids as
        // these modes require, then Complete.
        var s = new InterviewSession(mode);
        s.Submit("Seit drei Tagen habe ich Schmerzen im unteren Rücken, nachdem ich im Garten schwere Säcke gehoben habe.");
        s.Apply(new(InterviewAction.Ask, "Ziehen die Schmerzen in ein Bein?", "Beschwerden und Verlauf", ""), s.Version);
        s.Submit("Nein, sie bleiben im Rücken.");
        s.Apply(new(InterviewAction.Ask, "Haben Sie Veränderungen der Kraft oder des Gefühls in den Beinen bemerkt?", "Begleitbeschwerden", ""), s.Version);
        s.Submit("Nein, nichts dergleichen.");
        s.Apply(new(InterviewAction.Ask, "Welche Medikamente nehmen Sie derzeit ein?", "Medikamente", ""), s.Version);
        s.Submit("Ramipril 5 Milligramm morgens eine Tablette.");
        s.Apply(new(InterviewAction.Complete, "", "", ""), s.Version);
        return s;
    }
}

public static class InterviewQuestionStyle
{
    /// <summary>
    /// Instruction text asking for direct follow-up questions that do not restate symptoms already
    /// named.
    /// </summary>
    public const string Instructions = """
Stelle Rückfragen direkt, ohne bereits genannte Symptome im Fragesatz zu wiederholen. Vermeide Einleitungen wie 'zusätzlich zu Ihren ...', 'neben den bereits genannten ...' oder Rückblicke auf die vorherige Antwort. Beispiel: Frage 'Haben Sie auch Schwellungen der Lymphknoten am Hals bemerkt?' statt 'Haben Sie zusätzlich zu den Halsschmerzen auch Schwellungen der Lymphknoten am Hals bemerkt?'. Medizinisch notwendige Angaben zur neu erfragten Beschwerde, zu Ort und Zeit sowie Verneinungen bleiben erhalten.
""";
    /// <summary>
    /// Shortens a question with a leading symptom recap. For example, "Haben Sie zusätzlich zu den
    /// Halsschmerzen auch Fieber?" becomes "Haben Sie auch Fieber?", and a question that does not
    /// match is returned unchanged.
    /// </summary>
    public static string Direct(string question) => RepeatedSymptom.Replace(question, "Haben Sie auch ${rest}?");
    /// <summary>
    /// Anchored to the whole string and case-insensitive; the lazy recap stops at the first " auch
    /// ", and a match running past 100 ms raises a RegexMatchTimeoutException.
    /// </summary>
    static readonly Regex RepeatedSymptom = new(@"\AHaben Sie zusätzlich zu [^?;:\r\n]+? auch (?<rest>[^?]+)\?\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
}
