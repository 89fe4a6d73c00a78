/*
 * Defines the stored record of one anamnesis session and a lighter header for listings. Two
 * factories turn a questionnaire session or a voice interview into a record, serializing their
 * state as JSON with schema 1. AsAborted returns a copy marked incomplete and unconfirmed, with a
 * note appended to the report. The header derives a normalized patient key from name and birth
 * date.
 */
using System.Text.Json;

namespace ANNA;

public sealed record AnamnesisRecord(Guid Id, FormPatient Patient, string Kind, DateTimeOffset StartedAt,
    DateTimeOffset UpdatedAt, bool Complete, bool Confirmed, string Report, string StateJson = "", int Schema = 1)
{
    public AnamnesisHeader Header => new(Id, Patient, Kind, StartedAt, UpdatedAt, Complete, Confirmed);
    /// <summary>
    /// DateTimeOffset.Now is read twice, so UpdatedAt and the timestamp in the note can differ
    /// slightly. The original report text is kept and the abort note follows it after a blank line.
    /// </summary>
    public AnamnesisRecord AsAborted() => this with { Complete = false, Confirmed = false, UpdatedAt = DateTimeOffset.Now,
        Report = Report + $"\r\n\r\nGespräch vorzeitig beendet · Grund: Befragung durch das Praxis-Team abgebrochen. Zeitpunkt: {DateTimeOffset.Now:dd.MM.yyyy HH:mm:ss}" };

    /// <summary>
    /// Kind depends on ComplaintsOnly, and UpdatedAt is the moment of conversion. StateJson holds
    /// the definition, answers, route, position, preferences, consent and findings flag.
    /// </summary>
    public static AnamnesisRecord FromForm(FormQuestionnaireSession session) => new(session.Id, session.Patient,
        session.ComplaintsOnly ? "Voranamnese (Fragebogen)" : "Neupatienten-Fragebogen", session.StartedAt, DateTimeOffset.Now,
        session.IsComplete, session.PatientConfirmed, session.Summary(), JsonSerializer.Serialize(new { definition = session.Definition, answers = session.Answers, route = session.Route,
        position = session.Position, preferences = session.Preferences, consent = session.Consent, includeUnremarkableFindings = session.IncludeUnremarkableFindings }), 1);

    /// <summary>
    /// The report is prefixed with the patient heading. If Live is null, the conversation property
    /// is serialized as null.
    /// </summary>
    public static AnamnesisRecord FromVoice(InterviewSession session, FormPatient patient) => new(session.Id, patient,
        "Voranamnese (Gespräch)", session.StartedAt, DateTimeOffset.Now, session.IsComplete, session.PatientConfirmed,
        PatientHeading(patient) + Environment.NewLine + session.Summary(), JsonSerializer.Serialize(new {
            definition = session.Questions,
            answers = session.Answers,
            conversation = session.Live?.SourceText("ANNA"), position = session.Position,
            includeUnremarkableFindings = session.IncludeUnremarkableFindings
        }), 1);

    public static string PatientHeading(FormPatient patient) => $"Patient: {patient.LastName}, {patient.FirstName}\r\nGeburtsdatum: {patient.BirthDate} · Geschlecht: {patient.Sex}";
}

public sealed record AnamnesisHeader(Guid Id, FormPatient Patient, string Kind, DateTimeOffset StartedAt, DateTimeOffset UpdatedAt, bool Complete, bool Confirmed)
{
    /// <summary>
    /// Name parts are trimmed, Unicode-normalized and upper-cased invariantly, then joined with
    /// '|'. The birth date must parse as d.M.yyyy or dd.MM.yyyy, otherwise ParseExact throws.
    /// Example: "5.3.1980" becomes "1980-03-05", so both date spellings yield the same key.
    /// </summary>
    public string PatientKey => string.Join('|', Patient.LastName.Trim().Normalize().ToUpperInvariant(),
        Patient.FirstName.Trim().Normalize().ToUpperInvariant(),
        DateTime.ParseExact(Patient.BirthDate, ["d.M.yyyy", "dd.MM.yyyy"], System.Globalization.CultureInfo.GetCultureInfo("de-DE"), System.Globalization.DateTimeStyles.None).ToString("yyyy-MM-dd"));
}
