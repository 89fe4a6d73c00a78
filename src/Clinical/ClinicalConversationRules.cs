/*
 * Applies text rules that steer a clinical interview. It makes sure symptom-related question lists
 * end with one fixed closing question, and it detects an explicit patient wish to stop. It also
 * decides when a single review instruction goes to the model before the model summarises.
 * ReviewRequest wraps that instruction as one user message in a request payload.
 */
using System.Text.RegularExpressions;

namespace Sytezo.Anna.Clinical;

public static class ClinicalConversationRules
{
    public const string ClosingQuestion = "Haben Sie noch weitere Beschwerden?";
    public const string ReviewInstruction = "Abschlussprüfung vor der Gesprächszusammenfassung: Prüfe intern das gesamte bisherige Gespräch und die tatsächlich beantworteten Fragen. Gibt es zum genannten Anliegen noch eine sinnvolle, relevante und bisher unbeantwortete Folgefrage, die für die Voranamnese fehlt? Berücksichtige passende Praxisanweisungen sowie unklare oder widersprüchliche Angaben. Stelle dann genau diese eine verständliche Folgefrage und warte auf die Antwort; prüfe anschließend erneut. Arbeite keine starre Checkliste ab, erfinde keine Beschwerden, stelle keine bereits beantworteten Fragen und leite keine Diagnosen oder Behandlungen ab. Frage zum Abschluss eines neu besprochenen Symptomanliegens als letzte Folgefrage wörtlich: Haben Sie noch weitere Beschwerden? Bereits eindeutig beantwortete Abschlussfragen nicht erneut stellen, solange kein neues Anliegen hinzugekommen ist. Neue Beschwerden passend vertiefen. Fasse erst zusammen, wenn keine sinnvolle offene Frage bleibt und die Abschlussfrage beantwortet wurde. Ein ausdrücklicher Wunsch nach Beendigung oder persönlicher Hilfe hat Vorrang; dann nicht weiterfragen. Gib die interne Prüfung nicht als Analyse oder Gedankenprotokoll aus.";
    /// <summary>
    /// Topic names that count as symptom concerns on exact, case-insensitive match, no matter which
    /// keywords the name contains.
    /// </summary>
    private static readonly HashSet<string> SymptomNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "Husten","Atemnot und pfeifende Atmung","Brustschmerzen","Herzrasen und Herzklopfen","Halsschmerzen und Schluckbeschwerden",
        "Heiserkeit und Veränderungen am Hals","Kopfschmerzen","Schwindel","Ohrenschmerzen und Hörveränderungen","Augenbeschwerden",
        "Schnupfen und Nasenbeschwerden","Mund, Zähne und Gesicht","Bauchschmerzen und Leistenbeschwerden","Durchfall und veränderter Stuhl",
        "Verstopfung und Blähungen","Übelkeit und Erbrechen","Sodbrennen und Magenbeschwerden","Brennen beim Wasserlassen",
        "Blasenschwäche und häufiges Wasserlassen","Flankenschmerzen und Harnverhalt","Gynäkologische Beschwerden","Beschwerden der Brustdrüse",
        "Männliche Genitalbeschwerden","Rücken- und Nackenschmerzen","Gelenk- und Gliedmaßenschmerzen","Beinschwellung und Wadenschmerzen",
        "Taubheitsgefühl und Kribbeln","Neurologische Veränderungen","Hautausschlag und Juckreiz","Hautknoten und veränderte Leberflecken",
        "Wunden, Nagelentzündung und blaue Flecken","Haare, Kopfhaut und Akne","Müdigkeit und Blässe","Fieber und Schweißausbrüche",
        "Gewichts- und Appetitveränderung","Schlafstörungen","Stress, Ängste und Niedergeschlagenheit"
    };

    public static string CompleteQuestions(string name, string concern, string questions)
    {
        // Rewords one question before classification; this happens whether or not the closing
        // question is added.
        questions = questions.Replace("Haben Sie eine neue Schwäche bemerkt?", "Haben Sie einen Kraftverlust oder Lähmung bemerkt?");
        // A symptom concern is a listed name, or a name free of the exclusion terms whose name
        // plus concern contains a symptom keyword. Example: name "Rückenprobleme" with concern
        // "Schmerzen beim Bücken" matches "Schmerz". "Medikamente" is excluded even if the concern
        // mentions pain. "Check.up" needs exactly one character between the parts.
        var symptomConcern = SymptomNames.Contains(name.Trim())
            || (!Regex.IsMatch(name, "Check.up|Vorsorge|Medikament|Allergien|Vorerkrankung|Famili|Operation", RegexOptions.IgnoreCase)
                && Regex.IsMatch(name + " " + concern, "Beschwerde|Schmerz|Husten|Atemnot|Schwindel|Fieber|Juckreiz|Ausschlag|Erbrechen|Durchfall|Blutung|Müdigkeit|Schlaf|Stress|Angst", RegexOptions.IgnoreCase));
        // Removes carriage returns and every line that trims to the closing question, then appends
        // it once. The closing question therefore ends the list exactly once, with \n line
        // endings. Non-symptom lists come back unchanged apart from the rewording.
        return symptomConcern
            ? string.Join("\n", questions.Replace("\r", "").Split('\n').Where(x => x.Trim() != ClosingQuestion)).TrimEnd() + "\n" + ClosingQuestion
            : questions;
    }

    /// <summary>
    /// Case-insensitive phrase match with word boundaries, so the wish to stop counts anywhere in
    /// the reply.
    /// </summary>
    public static bool RequestsEnd(string text) => Regex.IsMatch(text, @"\b(?:Gespräch beenden|Befragung beenden|ich (?:möchte|will) (?:jetzt )?(?:aufhören|beenden|nicht weiter)|bitte (?:jetzt )?(?:aufhören|beenden)|wir (?:können|sollen) aufhören)\b", RegexOptions.IgnoreCase);
    /// <summary>
    /// Returns true at most once per interview, as the caller passes alreadyReviewed. The model
    /// text must open with the summary phrase, and a patient's request to end suppresses the
    /// review.
    /// </summary>
    public static bool ShouldReview(string text, string patientReply, bool alreadyReviewed) => !alreadyReviewed && !RequestsEnd(patientReply) && text.TrimStart().StartsWith("Ich fasse Ihre Angaben zusammen", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Anonymous object shaped for serialization: one user message carrying ReviewInstruction, with
    /// willAppend set to true.
    /// </summary>
    public static object ReviewRequest() => new { request = new { messages = new[] { new { role = "user", content = new[] { new { text = ReviewInstruction } } } }, willAppend = true } };
}
