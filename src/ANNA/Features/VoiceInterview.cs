/*
 * Runs a spoken questionnaire loop. It speaks the current question, records audio, recognizes
 * text, and treats the text as either a navigation command or an answer to the session. When the
 * session needs a decision, the planner chooses the next question first. Every step publishes a
 * progress record with the state, a message and the current question. A run ends on completion,
 * handoff, help or pause, three unrecognized replies in a row, caller cancellation, or an error,
 * each reported as the final state. An Interlocked flag allows only one run at a time.
 */
using System.Text.RegularExpressions;

namespace ANNA;

public sealed record VoiceInterviewProgress(VoiceInterviewState State, string Message, Question? Question = null, string Answer = "");

public sealed class VoiceInterview : IInterviewRun
{
    private readonly IInterviewVoice voice;
    private readonly IAnswerCapture capture;
    private readonly IInterviewPlanner planner;
    private readonly IProgress<VoiceInterviewProgress> progress;
    /// <summary>
    /// 0 means idle and 1 means a run is active; it is only changed through Interlocked.
    /// </summary>
    private int running;

    public InterviewSession Session { get; }
    public VoiceInterviewState State { get; private set; }

    public VoiceInterview(InterviewSession session, IInterviewVoice voice, IAnswerCapture capture, IProgress<VoiceInterviewProgress> progress, IInterviewPlanner planner)
    {
        Session = session;
        this.voice = voice;
        this.capture = capture;
        this.progress = progress;
        this.planner = planner;
    }

    /// <summary>
    /// State is updated before the report is published, so a progress handler reading State sees
    /// the new value.
    /// </summary>
    private void Report(VoiceInterviewState state, string message, string answer = "")
    {
        State = state;
        progress.Report(new VoiceInterviewProgress(state, message, Session.Current, answer));
    }

    private async Task SayAsync(string text, CancellationToken token)
    {
        Report(VoiceInterviewState.Speaking, "ANNA spricht · Mikrofon aus");
        await voice.SpeakAsync(text, token);
        // This adds a 300 ms gap after speech finishes and before listening starts.
        await Task.Delay(300, token);
    }

    public static VoiceCommand Command(string text)
    {
        // Lowercases the text, drops every character that is not a letter or space, then collapses
        // spaces. For example, "Frage, wiederholen!" becomes "frage wiederholen" and maps to
        // Repeat. Only a whole-phrase match counts, so "ja weiter" is treated as an Answer.
        string normalized = Regex.Replace(text.ToLowerInvariant(), "[^\\p{L} ]", "");
        normalized = Regex.Replace(normalized, "\\s+", " ").Trim();
        return normalized switch
        {
            "frage wiederholen" or "bitte wiederholen" or "wiederholen" => VoiceCommand.Repeat,
            "frage überspringen" or "überspringen" or "weiter" => VoiceCommand.Skip,
            "zurück" or "vorherige frage" => VoiceCommand.Back,
            "ich brauche hilfe" or "praxis team" or "hilfe" => VoiceCommand.Help,
            "pause" or "befragung pausieren" => VoiceCommand.Pause,
            _ => VoiceCommand.Answer
        };
    }

    public async Task RunAsync(CancellationToken token)
    {
        // A rejected second call throws before the try, so it does not clear the flag of the run
        // already in progress.
        if (Interlocked.Exchange(ref running, 1) != 0)
        {
            throw new InvalidOperationException("Die Befragung läuft bereits.");
        }
        // Counts consecutive blank recognitions; it is reset by any non-blank reply.
        int empty = 0;
        try
        {
            while (!Session.IsComplete)
            {
                token.ThrowIfCancellationRequested();
                if (Session.NeedsDecision)
                {
                    Report(VoiceInterviewState.Processing, "ANNA wählt die nächste Frage · Mikrofon aus");
                    string? preferred = null;
                    // This allows at most two planner calls. If the first Apply throws
                    // InvalidDataException, the rejected question is passed as the preference for
                    // the retry. A second failure reaches the general catch and ends in Error.
                    for (int attempt = 0; attempt < 2; attempt++)
                    {
                        InterviewContext context = Session.Context(preferred);
                        InterviewDecision decision = await planner.NextAsync(context, token);
                        token.ThrowIfCancellationRequested();
                        try { Session.Apply(decision, context.Version); break; }
                        catch (InvalidDataException) when (attempt == 0) { preferred = decision.Question; }
                    }
                    // The planner's decision may itself finish the session, in which case no
                    // question is asked.
                    if (Session.IsComplete) break;
                }
                Question question = Session.Current;
                await SayAsync(question.Text, token);
                // The callback lets the capture component signal the Listening state at the moment
                // it starts recording.
                byte[] pcm = await capture.ListenAsync(() => Report(VoiceInterviewState.Listening, "Mikrofon an · Bitte antworten Sie jetzt"), token);
                token.ThrowIfCancellationRequested();
                Report(VoiceInterviewState.Processing, "Antwort wird verarbeitet · Mikrofon aus");
                // Empty audio skips recognition and counts as a blank reply.
                string recognized = pcm.Length == 0 ? "" : await voice.RecognizeAsync(pcm, token);
                token.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(recognized))
                {
                    // The first and second blank replies repeat the question via continue; the
                    // third pauses the run.
                    if (++empty >= 3)
                    {
                        await SayAsync("Ich konnte keine Antwort verstehen. Bitte sprechen Sie das Praxis-Team an.", token);
                        Report(VoiceInterviewState.Paused, "Keine Antwort verstanden · Bitte Praxis-Team ansprechen");
                        return;
                    }
                    await SayAsync("Ich habe Sie nicht verstanden. Ich wiederhole die Frage.", token);
                    continue;
                }
                empty = 0;
                VoiceCommand command = Command(recognized);
                if (command is VoiceCommand.Help or VoiceCommand.Pause)
                {
                    // Only Help flags the session for the team; Pause just stops the run.
                    if (command == VoiceCommand.Help) Session.RequestTeam();
                    await SayAsync(command == VoiceCommand.Help
                        ? "Die Befragung ist pausiert. Bitte sprechen Sie das Praxis-Team an."
                        : "Die Befragung ist pausiert.", token);
                    Report(VoiceInterviewState.Paused, command == VoiceCommand.Help ? "Bitte Praxis-Team ansprechen" : "Befragung pausiert");
                    return;
                }
                switch (command)
                {
                    // Repeat leaves the session unchanged, so the next pass speaks the same
                    // question again.
                    case VoiceCommand.Repeat:
                        break;
                    case VoiceCommand.Back:
                        Session.Back();
                        break;
                    default:
                        // Skip submits an empty string marked Skipped; any other reply submits the
                        // raw recognized text, not the normalized form.
                        Session.Submit(command == VoiceCommand.Skip ? "" : recognized, command == VoiceCommand.Skip ? AnswerState.Skipped : AnswerState.Answered);
                        Report(VoiceInterviewState.Processing, "Antwort übernommen · Mikrofon aus", recognized);
                        break;
                }
            }
            if (Session.HandoffRequired)
            {
                await SayAsync("Bitte sprechen Sie jetzt das Praxis-Team persönlich an. Die automatische Befragung ist beendet.", token);
                Report(VoiceInterviewState.Handoff, "Bitte jetzt das Praxis-Team persönlich ansprechen · Mikrofon aus");
                return;
            }
            await SayAsync("Vielen Dank. Die Befragung ist beendet. Ihre Angaben stehen nun für das Arztgespräch bereit. Bitte geben Sie das Gerät an das Praxis-Team zurück.", token);
            Report(VoiceInterviewState.Complete, "Vielen Dank. Bitte geben Sie das Gerät an das Praxis-Team zurück.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // Only cancellation from the caller's token is treated as a pause; a cancellation from
            // another source falls through to the general catch as Error.
            Report(VoiceInterviewState.Paused, "Mikrofon aus · Befragung pausiert");
        }
        catch (Exception error) when (error is not OutOfMemoryException)
        {
            // Messages from HTTP, invalid-operation and IO errors are shown directly; other errors
            // get a generic text. OutOfMemoryException is not caught.
            Report(VoiceInterviewState.Error, error is HttpRequestException or InvalidOperationException or IOException ? error.Message : "Sprachverarbeitung unterbrochen. Bitte Praxis-Team ansprechen.");
        }
        finally
        {
            // Clearing the flag here lets a later RunAsync call start again after any ending.
            Interlocked.Exchange(ref running, 0);
        }
    }
}
