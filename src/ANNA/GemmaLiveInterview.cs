/*
 * Runs one spoken interview over a live speech connection: it connects, waits for a session start
 * message, then alternates between requesting spoken output of the current question and listening
 * for a transcribed answer. A background receive loop feeds server messages into a bounded channel
 * that the main polling loop drains, while microphone chunks flow the other way through a second
 * channel to a sender task. Timestamps and flags shared by the polling loop and Handle decide when
 * playback has ended, when the microphone opens and when a quiet transcript counts as a finished
 * answer. Each answer is checked for voice commands, submitted to the session and followed by a
 * planner call, and cleanup closes the session and waits for both background tasks.
 */
namespace ANNA;

using System.Text;
using System.Text.Json;
using System.Threading.Channels;

public sealed class GemmaLiveInterview : IInterviewRun
{
    private InterviewSession session;
    private ILiveConnection connection;
    private ILiveAudio audio;
    private IInterviewPlanner planner;
    private IProgress<VoiceInterviewProgress> progress;
    private readonly LiveTiming timing;
    /// <summary>
    /// Server messages forwarded by ReceiveLoopAsync, drained each tick by the polling loop;
    /// bounded at 64, so the receive loop waits when it is full.
    /// </summary>
    private readonly Channel<JsonElement> incoming;
    /// <summary>
    /// Microphone chunks waiting for SendAudioAsync; Queue uses TryWrite, so a full buffer of 40
    /// chunks raises a fault instead of blocking the audio callback.
    /// </summary>
    private readonly Channel<byte[]> input;
    /// <summary>
    /// Completed only when the receive loop sees session.closed; the finally block waits on it
    /// after sending session.close.
    /// </summary>
    private readonly TaskCompletionSource closed;
    /// <summary>
    /// Set by an audio failure, a full input buffer, the connection returning null, or any
    /// exception in either background loop; the polling loop checks it on every tick.
    /// </summary>
    private readonly TaskCompletionSource fault;
    /// <summary>
    /// Transcript of the current answer, cleared by every speech request.
    /// </summary>
    private readonly StringBuilder pending = new();
    private DateTimeOffset lastTranscript;
    private DateTimeOffset lastOutput;
    private DateTimeOffset requestedAt;
    private DateTimeOffset listeningAt;
    /// <summary>
    /// Set only by audio deltas that contain a voiced byte, so silent chunks do not count as
    /// playback having started.
    /// </summary>
    private bool outputReceived;
    /// <summary>
    /// True from RequestSpeechAsync until playback has finished; while set, transcript and
    /// delegation messages are ignored.
    /// </summary>
    private bool awaitingQuestion;
    /// <summary>
    /// Set once the closing text is requested; the loop exits after that text has played.
    /// </summary>
    private bool ending;
    /// <summary>
    /// First delegation id seen while listening; it is passed with the next speech request and then
    /// reset.
    /// </summary>
    private string? delegationId;
    private int running;
    /// <summary>
    /// Consecutive no-answer timeouts; reset whenever an answer is processed, and the third one
    /// pauses the interview.
    /// </summary>
    private int empty;
    public VoiceInterviewState State { get; private set; }
    public double VoiceSeconds { get; private set; }
    public bool Finalized { get; private set; }
    public event Action<SpeechPlayback?>? PlaybackChanged;
    public GemmaLiveInterview(
        InterviewSession session, ILiveConnection connection, ILiveAudio audio,
        IInterviewPlanner planner, IProgress<VoiceInterviewProgress> progress,
        LiveTiming? timing = null)
    {
        this.session = session;
        this.connection = connection;
        this.audio = audio;
        this.planner = planner;
        this.progress = progress;
        this.timing = timing ?? new LiveTiming(50, 1800, 600, 700, 45_000, 20_000, 5_000);
        incoming = Channel.CreateBounded<JsonElement>(64);
        input = Channel.CreateBounded<byte[]>(40);
        // Asynchronous continuations keep code awaiting these from running inline on the receive
        // thread or an audio callback.
        closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        fault = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
    }
    private void Report(VoiceInterviewState state, string message, string answer = "")
    {
        State = state;
        progress.Report(new(state, message, session.Current, answer));
    }
    public async Task RunAsync(CancellationToken token)
    {
        // Exchange returns the previous value, so a second concurrent call sees 1 and throws; the
        // finally block resets it to 0.
        if (Interlocked.Exchange(ref running, 1) == 1)
            throw new InvalidOperationException("Die Befragung läuft bereits.");
        using var receiveLifetime = new CancellationTokenSource();
        using var sendLifetime = new CancellationTokenSource();
        Task receiving = Task.CompletedTask;
        Task sending = Task.CompletedTask;
        bool started = false;
        try
        {
            token.ThrowIfCancellationRequested();
            if (session.NeedsDecision) await PlanAsync(token);
            Report(VoiceInterviewState.Processing, "GPT-Live 1 wird verbunden · Mikrofon aus");
            await connection.ConnectAsync(token);
            await connection.SendAsync(GptLiveConnection.StartPlanned(session), token);
            // The 15 second deadline is linked to the caller token; if only the deadline fires,
            // the cancellation is not caught by the first handler and ends up with the generic
            // error message.
            using (var startDeadline = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                startDeadline.CancelAfter(TimeSpan.FromSeconds(15));
                while (!started)
                {
                    var message = await connection.ReceiveAsync(startDeadline.Token)
                        ?? throw new IOException("GPT-Live hat die Verbindung vorzeitig beendet.");
                    if (Kind(message) == "error")
                        throw new IOException("GPT-Live 1 hat die Sprachsitzung abgelehnt. Bitte OpenAI-Zugang prüfen.");
                    // Any message before session.started that is not an error is discarded.
                    if (Kind(message) != "session.started") continue;
                    started = true;
                    // The receive loop starts before the model check, so if that check throws,
                    // started is already true and cleanup still sends session.close and stops the
                    // loop.
                    receiving = ReceiveLoopAsync(receiveLifetime.Token);
                    if (message.GetProperty("session").GetProperty("model").GetString() != GptLiveConnection.Model)
                        throw new InvalidDataException("Die Sprachsitzung verwendet nicht GPT-Live 1.");
                }
            }
            // Handlers are attached before Start and the microphone is kept off until the polling
            // loop decides to listen.
            audio.Input += Queue;
            audio.Failed += SignalFailure;
            audio.MicrophoneEnabled = false;
            audio.Start();
            PlaybackChanged?.Invoke(audio.Playback);
            sending = SendAudioAsync(sendLifetime.Token);
            // If the session is already complete, only the closing text is spoken; ending is set
            // afterwards because RequestSpeechAsync does not touch it.
            await RequestSpeechAsync(session.IsComplete ? ClosingText() : session.Current.Text, null, token);
            ending = session.IsComplete;
            var began = DateTimeOffset.UtcNow;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                if (fault.Task.IsCompleted || closed.Task.IsCompleted)
                    throw new IOException("Mikrofon, Lautsprecher oder Live-Verbindung wurde unterbrochen. Bitte Test erneut starten.");
                if (DateTimeOffset.UtcNow - began > TimeSpan.FromMinutes(20))
                    throw new IOException("Der lokale Test wurde nach 20 Minuten angehalten.");
                while (incoming.Reader.TryRead(out var message)) Handle(message);
                var now = DateTimeOffset.UtcNow;
                // Playback counts as finished once voiced output arrived, the device is idle, and
                // OutputQuietMs has passed since the last voiced delta.
                bool playedFully = outputReceived && !audio.IsSpeaking &&
                    (now - lastOutput).TotalMilliseconds >= timing.OutputQuietMs;
                if (awaitingQuestion && playedFully)
                {
                    awaitingQuestion = false;
                    // The no-answer timer starts here, after the question has actually played.
                    listeningAt = now;
                    if (ending) break;
                }
                // The output timeout only fires while the device is silent, so a long question
                // still playing is not cut off.
                if (awaitingQuestion &&
                    (now - requestedAt).TotalMilliseconds >= timing.OutputTimeoutMs &&
                    !audio.IsSpeaking)
                    throw new IOException("GPT-Live liefert keine vollständige Sprachausgabe. Bitte Test erneut starten.");
                bool listen = !awaitingQuestion && !ending && !audio.IsSpeaking &&
                    (now - lastOutput).TotalMilliseconds >= timing.OutputQuietMs;
                // Reassigned on every tick, so the microphone follows the listen condition within
                // one poll interval.
                audio.MicrophoneEnabled = listen;
                if (audio.IsSpeaking && State != VoiceInterviewState.Speaking)
                    Report(VoiceInterviewState.Speaking, "ANNA spricht · Mikrofon aus");
                else if (listen && State != VoiceInterviewState.Listening)
                    Report(VoiceInterviewState.Listening, "Mikrofon an · Bitte antworten Sie jetzt", pending.ToString());
                // An answer is taken as finished only when both the transcript and the detected
                // speech have been quiet for their windows.
                if (listen && pending.Length > 0 &&
                    (now - lastTranscript).TotalMilliseconds >= timing.TranscriptQuietMs &&
                    (now - audio.LastSpeech).TotalMilliseconds >= timing.SpeechQuietMs)
                {
                    audio.MicrophoneEnabled = false;
                    var answer = pending.ToString().Trim();
                    pending.Clear();
                    empty = 0;
                    var id = delegationId;
                    delegationId = null;
                    Report(VoiceInterviewState.Processing, "Gemma wählt die nächste Frage · Mikrofon aus", answer);
                    var command = VoiceInterview.Command(answer);
                    // Pause and Help return without a closing text; the finally block still shuts
                    // everything down.
                    if (command is VoiceCommand.Pause or VoiceCommand.Help)
                    {
                        if (command == VoiceCommand.Help) session.RequestTeam();
                        Report(VoiceInterviewState.Paused, command == VoiceCommand.Help ? "Bitte Praxis-Team ansprechen · Mikrofon aus" : "Befragung pausiert · Mikrofon aus");
                        return;
                    }
                    // Back steps back and Repeat re-asks the current question without submitting;
                    // any other input is submitted (Skip as an empty skipped answer) and the
                    // planner is asked again.
                    if (command == VoiceCommand.Back) session.Back();
                    else if (command != VoiceCommand.Repeat)
                    {
                        session.Submit(command == VoiceCommand.Skip ? "" : answer,
                            command == VoiceCommand.Skip ? AnswerState.Skipped : AnswerState.Answered);
                        await PlanAsync(token);
                    }
                    token.ThrowIfCancellationRequested();
                    ending = session.IsComplete;
                    await RequestSpeechAsync(ending ? ClosingText() : session.Current.Text, id, token);
                }
                // Each re-ask goes through RequestSpeechAsync, so listeningAt is renewed after it
                // plays; with empty at 0, two timeouts re-ask and the third pauses.
                if (listen && pending.Length == 0 && (now - listeningAt).TotalMilliseconds >= timing.NoAnswerMs)
                {
                    audio.MicrophoneEnabled = false;
                    if (++empty >= 3)
                    {
                        Report(VoiceInterviewState.Paused, "Keine Antwort erkannt · Bitte Praxis-Team ansprechen");
                        return;
                    }
                    await RequestSpeechAsync("Ich habe Sie nicht verstanden. " + session.Current.Text, delegationId, token);
                    delegationId = null;
                }
                // Cancelling the token here throws OperationCanceledException, which the first
                // catch reports as a pause.
                await Task.Delay(timing.PollMs, token);
            }
            // Reached only through the break once the closing text has fully played.
            Report(session.HandoffRequired ? VoiceInterviewState.Handoff : VoiceInterviewState.Complete, session.HandoffRequired ? "Bitte jetzt das Praxis-Team persönlich ansprechen · Mikrofon aus" : "Vielen Dank. Bitte geben Sie das Gerät an das Praxis-Team zurück.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            Report(VoiceInterviewState.Paused, "Mikrofon aus · Befragung pausiert");
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // These exception types carry messages written for the user; any other gets a generic
            // text.
            var clear = ex is IOException or InvalidDataException or InvalidOperationException;
            Report(VoiceInterviewState.Error, clear ? ex.Message : "GPT-Live-Test unterbrochen. Bitte Praxis-Team ansprechen.");
        }
        finally
        {
            audio.MicrophoneEnabled = false;
            // Unsubscribing before completing the writer keeps Queue from writing into a completed
            // channel.
            audio.Input -= Queue;
            audio.Failed -= SignalFailure;
            try { audio.Stop(); } catch { }
            PlaybackChanged?.Invoke(null);
            input.Writer.TryComplete();
            // The sender gets one second to flush queued chunks before it is cancelled.
            try { await sending.WaitAsync(TimeSpan.FromSeconds(1)); } catch { sendLifetime.Cancel(); }
            // Only a started session is closed; messages are discarded until the receive loop sees
            // session.closed, and the CloseTimeoutMs token bounds the wait, its cancellation being
            // swallowed.
            if (started)
            {
                using var close = new CancellationTokenSource(timing.CloseTimeoutMs);
                try
                {
                    await connection.SendAsync(new { type = "session.close" }, close.Token);
                    while (!closed.Task.IsCompleted)
                    {
                        while (incoming.Reader.TryRead(out _)) { }
                        await Task.Delay(10, close.Token);
                    }
                }
                catch { }
            }
            receiveLifetime.Cancel();
            sendLifetime.Cancel();
            try { await Task.WhenAll(receiving, sending); } catch { }
            // Cleared last so a new run cannot start while this one is still shutting down.
            Interlocked.Exchange(ref running, 0);
        }
    }
    private string ClosingText() =>
        session.HandoffRequired
            ? "Bitte sprechen Sie jetzt das Praxis-Team persönlich an. Die Befragung ist beendet."
            : "Vielen Dank. Die Befragung ist beendet. Bitte geben Sie das Gerät an das Praxis-Team zurück.";
    /// <summary>
    /// Tries the planner twice; if Apply rejects the first decision with InvalidDataException, its
    /// question is passed into the next context, and a second rejection propagates to the caller.
    /// </summary>
    private async Task PlanAsync(CancellationToken token)
    {
        string? rejected = null;
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var context = session.Context(rejected);
            var decision = await planner.NextAsync(context, token);
            token.ThrowIfCancellationRequested();
            try { session.Apply(decision, context.Version); return; }
            catch (InvalidDataException) when (attempt == 0) { rejected = decision.Question; }
        }
    }
    /// <summary>
    /// Resets the answer state and starts the output timeout clock before sending the text.
    /// </summary>
    private async Task RequestSpeechAsync(string text, string? id, CancellationToken token)
    {
        pending.Clear();
        outputReceived = false;
        awaitingQuestion = true;
        requestedAt = DateTimeOffset.UtcNow;
        Report(VoiceInterviewState.Processing, "ANNA bereitet die Sprachausgabe vor · Mikrofon aus");
        await connection.SendAsync(GptLiveConnection.Commentary(text, id), token);
    }
    private void Handle(JsonElement message)
    {
        switch (Kind(message))
        {
            case "session.output_audio.delta":
                byte[] bytes = Convert.FromBase64String(message.GetProperty("delta").GetString()!);
                // Only voiced chunks mute the microphone and move lastOutput, but every chunk is
                // written to the output device.
                if (LivePcm.LastVoicedByte(bytes) > 0)
                {
                    audio.MicrophoneEnabled = false;
                    lastOutput = DateTimeOffset.UtcNow;
                    outputReceived = true;
                }
                audio.WriteOutput(bytes);
                break;
            case "session.input_transcript.delta":
                // Transcript text arriving while a question plays or after the closing text is
                // dropped.
                if (ending || awaitingQuestion) break;
                var text = message.GetProperty("delta").GetString() ?? "";
                // Caps an answer at 6000 characters in total; going over ends the run with this
                // message.
                if (pending.Length + text.Length > 6000)
                    throw new IOException("Die Antwort ist zu lang. Bitte in kürzeren Abschnitten antworten.");
                pending.Append(text);
                lastTranscript = DateTimeOffset.UtcNow;
                // Reports the growing answer without changing State.
                progress.Report(new(State, State == VoiceInterviewState.Listening ? "Mikrofon an · Bitte antworten Sie jetzt" : "Antwort wird erkannt", session.Current, pending.ToString()));
                break;
            case "session.delegation.created":
                // Keeps only the first delegation of a listening phase.
                if (awaitingQuestion || ending || delegationId is not null) break;
                delegationId = message.GetProperty("delegation").GetProperty("id").GetString();
                break;
            case "error":
                throw new IOException("GPT-Live hat einen Steuerbefehl abgelehnt. Bitte Test pausieren und erneut starten.");
            case "session.closed":
                throw new IOException("GPT-Live hat die Sitzung vorzeitig beendet.");
        }
    }
    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        try
        {
            while (true)
            {
                var message = await connection.ReceiveAsync(token);
                // A null message means the connection ended without session.closed, which is
                // treated as a fault.
                if (message is null) break;
                var kind = Kind(message.Value);
                if (kind is "session.usage.updated" or "session.closed")
                {
                    // Voice seconds are taken only when the value is a finite non-negative number.
                    if (message.Value.TryGetProperty("usage", out var usage) &&
                        usage.TryGetProperty("seconds", out var seconds) &&
                        seconds.TryGetDouble(out var value) &&
                        !double.IsNaN(value) && !double.IsInfinity(value) && value >= 0)
                        VoiceSeconds = value;
                    // session.closed is not forwarded, so the polling loop learns of it only
                    // through the closed task.
                    if (kind == "session.closed")
                    {
                        Finalized = true;
                        closed.TrySetResult();
                        return;
                    }
                }
                await incoming.Writer.WriteAsync(message.Value, token);
            }
            fault.TrySetResult();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch { fault.TrySetResult(); }
    }
    /// <summary>
    /// Runs until the input channel is completed and drained, or until cancelled.
    /// </summary>
    private async Task SendAudioAsync(CancellationToken token)
    {
        try
        {
            await foreach (byte[] bytes in input.Reader.ReadAllAsync(token))
                await connection.SendAsync(new
                {
                    type = "session.input_audio.append",
                    audio = Convert.ToBase64String(bytes)
                }, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch { fault.TrySetResult(); }
    }
    /// <summary>
    /// Returns null when a message has no type property.
    /// </summary>
    private static string? Kind(JsonElement message) =>
        message.TryGetProperty("type", out var property) ? property.GetString() : null;
    private void Queue(byte[] bytes)
    {
        // TryWrite fails when the bounded buffer is full, which is treated as a fault.
        if (!input.Writer.TryWrite(bytes)) fault.TrySetResult();
    }
    private void SignalFailure() => fault.TrySetResult();
}
