namespace ANNA;

/// Messages of the GPT-Live 1 session protocol (type "session.*") that GptLiveInterview and GemmaLiveInterview send.
public static class GptLiveConnection
{
    public const string Model = "gpt-live-1";

    /// ANNA leads the pre-anamnesis herself and continues the conversation held so far.
    public static object Start(InterviewSession session) => Begin(session, false, """
Du bist ANNA, eine freundliche deutschsprachige Voranamneseassistenz vor dem persönlichen Arztgespräch. Sieze die Person.
Stelle höchstens eine kurze, passende Frage pro Schritt. Keine Diagnosen, Verdachtsdiagnosen, Medikamenten- oder Therapieempfehlungen.
Bei akuten Warnzeichen sage wörtlich: Bitte sprechen Sie jetzt persönlich das Praxis-Team an.
Frage vor dem Abschluss einmal wörtlich: Haben Sie noch weitere Beschwerden?
Fasse zum Abschluss nur tatsächlich mitgeteilte Angaben zusammen. Beginne wörtlich mit 'Ich fasse Ihre Angaben zusammen:' und beende wörtlich mit 'Die Voranamnese ist jetzt abgeschlossen.'
""");

    /// The questions come from the planner: ANNA speaks each given text as written and asks nothing of her own.
    public static object StartPlanned(InterviewSession session) => Begin(session, true, """
Du bist die Stimme von ANNA, einer freundlichen deutschsprachigen Voranamneseassistenz. Sieze die Person.
Sprich jeden übergebenen Text wörtlich und ohne Ergänzung. Stelle keine eigenen Fragen und gib keine medizinische Einschätzung.
""");

    /// A text ANNA answers aloud; with a delegation id it is that delegation's result.
    public static object Commentary(string text, string? delegation = null) => Message("session.commentary.create", text, delegation);

    /// A steering instruction for the model that is not spoken itself.
    public static object Instruction(string text, string? delegation = null) => Message("session.instruction.create", text, delegation);

    public static string OpeningInstruction(InterviewSession session) => session.Live?.AnswerCount > 0
        ? "Setze die vorhandene Voranamnese fort. Beantworte zuerst eine zuletzt gestellte Patientenrückfrage in einfacher Sprache. Ist die letzte Frage unbeantwortet, knüpfe verständlich daran an; sonst stelle eine noch offene passende Rückfrage. Beginne nicht von vorn."
        : "Begrüße die Person kurz und beginne mit: Was führt Sie zu uns?";

    private static object Begin(InterviewSession session, bool planned, string instructions) => new
    {
        type = "session.start",
        session = new
        {
            model = Model,
            instructions,
            delegation = planned,
            input_audio = new { format = "pcm16", rate = LiveAudioDevice.SampleRate, transcription = "de" },
            output_audio = new { format = "pcm16", rate = LiveAudioDevice.SampleRate },
            history = session.Live?.Turns.Where(t => t.Text.Length > 0).Select(t => new { role = t.Role, text = t.Text }).ToArray() ?? []
        }
    };

    private static object Message(string type, string text, string? delegation) =>
        delegation == null ? new { type, text } : new { type, text, delegation_id = delegation };
}
