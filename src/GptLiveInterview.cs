/*
 * Runs a spoken interview over a live connection. After a start handshake, a receive loop queues
 * server messages into a bounded channel. A send loop forwards microphone chunks. RunAsync polls
 * in a loop: it handles the queued messages, plays buffered output and switches between speaking
 * and listening. The turn flags, the open answer, the caption and the output buffer are changed
 * only from RunAsync and the helpers it calls. The loops and audio callbacks report trouble only
 * through the fault and closed completion sources. The running flag keeps a second RunAsync from
 * starting while one runs, and the finally block always mutes, closes the session and awaits both
 * loops.
 */
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Threading.Channels;
namespace ANNA;
public sealed class GptLiveInterview:IInterviewRun
{
    InterviewSession session;
    ILiveConnection connection;
    ILiveAudio audio;
    IProgress<VoiceInterviewProgress> progress;
    readonly LiveTiming timing;
    readonly LiveConversation dialogue;
    /// <summary>
    /// ReceiveLoopAsync awaits WriteAsync, so when 64 messages wait unread the receive loop pauses
    /// until the polling loop drains them.
    /// </summary>
    readonly Channel<JsonElement> incoming=Channel.CreateBounded<JsonElement>(64);
    /// <summary>
    /// OnMicrophoneInput uses TryWrite, so a full queue of 40 chunks signals fault instead of
    /// blocking the audio callback or dropping audio silently.
    /// </summary>
    readonly Channel<byte[]> input=Channel.CreateBounded<byte[]>(40);
    /// <summary>
    /// Completed only by a session.closed message; RunAsync checks IsCompleted rather than awaiting
    /// it.
    /// </summary>
    readonly TaskCompletionSource closed=new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Set by either loop, by a full input queue or by an audio failure; any of these ends the run
    /// on the next poll.
    /// </summary>
    readonly TaskCompletionSource fault=new(TaskCreationOptions.RunContinuationsAsynchronously);
    readonly LiveOutputBuffer output=new(24000*60);
    readonly StringBuilder caption=new();
    LiveConversationTurn user;
    Question current=InterviewSession.Opening;
    /// <summary>
    /// These start at DateTimeOffset.MinValue, so quiet checks against lastTranscript, lastCaption
    /// and lastOutput pass until the first matching event arrives.
    /// </summary>
    DateTimeOffset lastTranscript,lastCaption,lastOutput,listeningAt,waitingAt,responseBegan;
    bool listening,playing,gotVoice,newAnswer,awaitingOutput,recoverySent;
    /// <summary>
    /// running is a 0/1 guard switched with Interlocked; empty counts consecutive listening periods
    /// that ended without any detected speech.
    /// </summary>
    int running,empty;
    public VoiceInterviewState State{get;private set;}
    public event Action<SpeechPlayback> PlaybackChanged;
    public double VoiceSeconds{get;private set;}
    public bool Finalized{get;private set;}
    public GptLiveInterview(InterviewSession session,ILiveConnection connection,ILiveAudio audio,IProgress<VoiceInterviewProgress> progress,LiveTiming timing=null)
    {
        this.session=session;
        this.connection=connection;
        this.audio=audio;
        this.progress=progress;
        this.timing=timing??new LiveTiming(50,1800,600,700,45_000,20_000,5_000);
        dialogue=this.session.UseLive();
        // Starts true because the opening question is the first output expected, so the output
        // timeout already applies to it.
        awaitingOutput=true;
    }
    void Report(VoiceInterviewState state,string message,string answer="")
    {
        State=state;
        progress.Report(new VoiceInterviewProgress(state,message,current,answer));
    }
    public async Task RunAsync(CancellationToken token)
    {
        // Exchange returns the old value, so a second concurrent call sees 1 and throws before the
        // try; the first call's finally resets the flag.
        if(Interlocked.Exchange(ref running,1)==1)
        {
            throw new InvalidOperationException("Die Befragung läuft bereits.");
        }
        using CancellationTokenSource receiveLifetime=new();
        using CancellationTokenSource sendLifetime=new();
        // Both start as completed tasks so the WhenAll in finally works even when the handshake
        // fails before either loop starts.
        Task receiving=Task.CompletedTask,sending=Task.CompletedTask;
        bool started=false;
        try
        {
            token.ThrowIfCancellationRequested();
            Report(VoiceInterviewState.Processing,"GPT-Live 1 wird verbunden · Mikrofon aus");
            await connection.ConnectAsync(token);
            await connection.SendAsync(GptLiveConnection.Start(session),token);
            using CancellationTokenSource deadline=CancellationTokenSource.CreateLinkedTokenSource(token);
            // If no session.started arrives within 15 seconds, the OperationCanceledException is
            // not from the caller's token. It falls to the general catch and reports the generic
            // interruption text.
            deadline.CancelAfter(TimeSpan.FromSeconds(15));
            while(!started)
            {
                // A null receive means the server ended the connection; messages other than error
                // and session.started are ignored during the handshake.
                JsonElement message=await connection.ReceiveAsync(deadline.Token)??throw new IOException("GPT-Live hat die Verbindung vorzeitig beendet.");
                if(Kind(message)=="error")
                {
                    throw new IOException("GPT-Live 1 hat die Sprachsitzung abgelehnt. Bitte OpenAI-Zugang prüfen.");
                }
                else if(Kind(message)=="session.started")
                {
                    started=true;
                    // The loop is started and started is set before the model check. A model
                    // mismatch therefore still goes through the close sequence in finally.
                    receiving=ReceiveLoopAsync(receiveLifetime.Token);
                    if(message.GetProperty("session").GetProperty("model").GetString()!=GptLiveConnection.Model)
                    {
                        throw new InvalidDataException("Die Sprachsitzung verwendet nicht GPT-Live 1.");
                    }
                }
            }
            audio.Input+=OnMicrophoneInput;
            audio.Failed+=OnAudioFailed;
            audio.MicrophoneEnabled=false;
            audio.Start();
            PlaybackChanged?.Invoke(audio.Playback);
            sending=SendAudioAsync(sendLifetime.Token);
            // The output timeout is measured from the moment the opening instruction is sent.
            waitingAt=DateTimeOffset.UtcNow;
            await connection.SendAsync(GptLiveConnection.Commentary(GptLiveConnection.OpeningInstruction(session)),token);
            DateTimeOffset began=DateTimeOffset.UtcNow;
            while(true)
            {
                token.ThrowIfCancellationRequested();
                // Once the loop runs, a closed session is unexpected, so it is treated like a
                // fault.
                if(fault.Task.IsCompleted||closed.Task.IsCompleted)
                {
                    throw new IOException("Mikrofon, Lautsprecher oder Live-Verbindung wurde unterbrochen. Bitte Test erneut starten.");
                }
                else if(DateTimeOffset.UtcNow-began>TimeSpan.FromMinutes(20))
                {
                    throw new IOException("Der lokale Test wurde nach 20 Minuten angehalten.");
                }
                // Die Nutzeraufnahme beginnt erst nach dem ersten Sprachton.
                EnsureNewAnswer();
                while(incoming.Reader.TryRead(out JsonElement message))
                {
                    await HandleAsync(message,token);
                }
                DateTimeOffset now=DateTimeOffset.UtcNow;
                // Input counts as quiet when not listening, or when both limits are met. With
                // SpeechQuietMs 700, speech 500 ms ago keeps it false even if the transcript has
                // been still for longer.
                bool inputQuiet=!listening||((now-audio.LastSpeech).TotalMilliseconds>=timing.SpeechQuietMs&&(now-lastTranscript).TotalMilliseconds>=timing.TranscriptQuietMs);
                // An answer is taken as finished only after it was opened, has text and input is
                // quiet; pause and help end the run in the Paused state, skipping the final
                // report.
                if(listening&&newAnswer&&inputQuiet&&user?.Text is{Length:>0})
                {
                    VoiceCommand command=VoiceInterview.Command(user.Text);
                    if(command is VoiceCommand.Pause or VoiceCommand.Help)
                    {
                        dialogue.RemoveEmptyOrCommand(user);
                        user=null;
                        if(command==VoiceCommand.Help)
                        {
                            session.RequestTeam();
                        }
                        Report(VoiceInterviewState.Paused,command==VoiceCommand.Help?"Bitte Praxis-Team ansprechen · Mikrofon aus":"Befragung pausiert · Mikrofon aus");
                        return;
                    }
                    // The microphone stays on here; listening ends only when queued output starts
                    // playing below.
                    if(!awaitingOutput)
                    {
                        awaitingOutput=true;
                        waitingAt=now;
                    }
                }
                // Playback waits for quiet input, so a reply does not start over the patient; the
                // microphone is switched off as it starts.
                if(!playing&&output.Count>0&&inputQuiet)
                {
                    playing=true;
                    listening=false;
                    audio.MicrophoneEnabled=false;
                    responseBegan=now;
                    Report(VoiceInterviewState.Speaking,"ANNA spricht · Mikrofon aus",user?.Text??"");
                }
                if(playing&&output.Count>0)
                {
                    // At most 2400 bytes go to the device per poll, so playback is paced by
                    // PollMs.
                    byte[] outgoing=output.Take(2400);
                    if(outgoing.Length>0)
                    {
                        audio.WriteOutput(outgoing);
                    }
                }
                bool outputQuiet=(now-lastOutput).TotalMilliseconds>=timing.OutputQuietMs&&(now-lastCaption).TotalMilliseconds>=timing.TranscriptQuietMs;
                // A turn ends only after voiced audio arrived, the buffer is empty, the device
                // stopped and both audio and caption have been still for their limits.
                if(playing&&gotVoice&&output.Count==0&&!audio.IsSpeaking&&outputQuiet)
                {
                    string assistantText=caption.ToString().Trim();
                    if(assistantText.Length==0)
                    {
                        throw new IOException("GPT-Live hat Sprache ohne lesbaren Gesprächsverlauf geliefert. Bitte Test erneut starten.");
                    }
                    dialogue.AddAssistant(assistantText);
                    caption.Clear();
                    playing=gotVoice=false;
                    if(dialogue.IsComplete)
                    {
                        session.CompleteLive();
                        break;
                    }
                    // Each assistant turn becomes a new Question with a fresh id, which later
                    // progress reports carry.
                    current=new Question("live-"+Guid.NewGuid().ToString("N"),"GPT-Live 1",assistantText);
                    // Statements that ask nothing, and any summary, keep the microphone off and
                    // wait for more output.
                    if(!dialogue.Summarizing&&LiveConversation.RequestsAnswer(assistantText))
                    {
                        BeginListening(now);
                    }
                    else
                    {
                        awaitingOutput=true;
                        waitingAt=now;
                        Report(VoiceInterviewState.Processing,dialogue.Summarizing?"ANNA fasst Ihre Angaben zusammen · Mikrofon aus":"ANNA formuliert die nächste Frage · Mikrofon aus");
                    }
                }
                if(playing&&(now-responseBegan).TotalMinutes>=2)
                {
                    throw new IOException("Die Sprachausgabe dauert ungewöhnlich lange. Bitte das Praxis-Team ansprechen.");
                }
                // Each wait gets one recovery instruction; a second timeout in the same wait
                // throws, and BeginListening clears recoverySent.
                if(awaitingOutput&&!playing&&output.Count==0&&(now-waitingAt).TotalMilliseconds>=timing.OutputTimeoutMs)
                {
                    if(recoverySent)
                    {
                        throw new IOException("GPT-Live liefert keine weitere Sprachausgabe. Die bisherigen Antworten bleiben erhalten. Bitte erneut fortsetzen.");
                    }
                    recoverySent=true;
                    waitingAt=now;
                    // && binds tighter than ||, so the closing text is chosen when summarizing or
                    // when the open answer is a finish request.
                    await connection.SendAsync(GptLiveConnection.Instruction(dialogue.Summarizing||user is not null&&IsFinishRequest(user.Text)?"Setze den begonnenen Abschluss jetzt fort. Fasse die mitgeteilten Angaben kurz zusammen. Die Einleitung lautet wörtlich 'Ich fasse Ihre Angaben zusammen:'. Beende wörtlich mit 'Die Voranamnese ist jetzt abgeschlossen.' Keine weitere Frage.":"Setze das Gespräch jetzt fort: Stelle die nächste einzelne noch offene Rückfrage. Wenn noch keine Antwort vorliegt, wiederhole die letzte Frage. Keine Zwischenbestätigung ohne Frage."),token);
                }
                // Speech was detected, which opened the answer, but no transcript text came for
                // OutputTimeoutMs. A null user makes the comparison false.
                if(listening&&newAnswer&&user?.Text.Length==0&&(now-audio.LastSpeech).TotalMilliseconds>=timing.OutputTimeoutMs)
                {
                    throw new IOException("Die Sprache wurde nicht als Text erkannt. Bitte das Mikrofon prüfen und erneut fortsetzen.");
                }
                // No speech at all since listening began: the first two timeouts ask for the
                // question to be repeated, the third pauses the interview; detected speech resets
                // the count.
                if(listening&&!newAnswer&&(now-listeningAt).TotalMilliseconds>=timing.NoAnswerMs)
                {
                    if(++empty>=3)
                    {
                        Report(VoiceInterviewState.Paused,"Keine Antwort erkannt · Bitte Praxis-Team ansprechen");
                        return;
                    }
                    listening=false;
                    audio.MicrophoneEnabled=false;
                    awaitingOutput=true;
                    waitingAt=now;
                    await connection.SendAsync(GptLiveConnection.Instruction("Es wurde keine Antwort erkannt. Wiederhole nur deine letzte Frage kurz und warte wieder ab. Schweigen bedeutet keine Verneinung."),token);
                    Report(VoiceInterviewState.Processing,"Die Frage wird wiederholt · Mikrofon aus");
                }
                await Task.Delay(timing.PollMs,token);
            }
            Report(session.HandoffRequired?VoiceInterviewState.Handoff:VoiceInterviewState.Complete,session.HandoffRequired?"Bitte jetzt das Praxis-Team persönlich ansprechen · Mikrofon aus":"Vielen Dank. Bitte geben Sie das Gerät an das Praxis-Team zurück.");
        }
        catch(OperationCanceledException)when(token.IsCancellationRequested)
        {
            Report(VoiceInterviewState.Paused,"Mikrofon aus · Befragung pausiert");
        }
        catch(Exception error)when(error is not OutOfMemoryException)
        {
            // Only these three exception types show their own message; all others show a generic
            // text, and OutOfMemoryException is not caught.
            Report(VoiceInterviewState.Error,error is IOException or InvalidDataException or InvalidOperationException?error.Message:"GPT-Live-Test unterbrochen. Bitte Praxis-Team ansprechen.");
        }
        finally
        {
            audio.MicrophoneEnabled=false;
            audio.Input-=OnMicrophoneInput;
            audio.Failed-=OnAudioFailed;
            output.Clear();
            caption.Clear();
            // An answer opened without any text is taken out of the dialogue again.
            if(user?.Text.Length==0)
            {
                dialogue.RemoveEmptyOrCommand(user);
            }
            try
            {
                audio.Stop();
            }
            catch{}
            PlaybackChanged?.Invoke(null);
            // Completing the writer lets SendAudioAsync forward the queued chunks and end; if it
            // takes over a second, WaitAsync throws and sending is cancelled.
            input.Writer.TryComplete();
            try
            {
                await sending.WaitAsync(TimeSpan.FromSeconds(1));
            }
            catch
            {
                sendLifetime.Cancel();
            }
            // The close runs only after a successful handshake. Draining incoming keeps the
            // receive loop from blocking on a full channel before it reaches session.closed. The
            // wait is bounded by CloseTimeoutMs.
            if(started)
            {
                using CancellationTokenSource deadline=new(timing.CloseTimeoutMs);
                try
                {
                    await connection.SendAsync(new{type="session.close"},deadline.Token);
                    while(!closed.Task.IsCompleted)
                    {
                        while(incoming.Reader.TryRead(out _))
                        {
                        }
                        await Task.Delay(10,deadline.Token);
                    }
                }
                catch{}
            }
            receiveLifetime.Cancel();
            sendLifetime.Cancel();
            try
            {
                await Task.WhenAll(receiving,sending);
            }
            catch{}
            // Clearing the flag lets a later call run again, for example after a pause.
            Interlocked.Exchange(ref running,0);
        }
    }
    /// <summary>
    /// Opens a user answer only when the microphone reported speech after listening began, so
    /// silence alone never creates an entry.
    /// </summary>
    void EnsureNewAnswer()
    {
        if(listening&&!newAnswer&&audio.LastSpeech>listeningAt)
        {
            user=dialogue.BeginAnswer();
            newAnswer=true;
            empty=0;
        }
    }
    /// <summary>
    /// Resets the per-question flags and timestamps before unmuting, so the no-answer and recovery
    /// logic start fresh for each question.
    /// </summary>
    void BeginListening(DateTimeOffset now)
    {
        listening=true;
        newAnswer=false;
        awaitingOutput=false;
        recoverySent=false;
        listeningAt=now;
        audio.MicrophoneEnabled=true;
        Report(VoiceInterviewState.Listening,"Mikrofon an · Bitte antworten Sie jetzt",user?.Text??"");
    }
    async Task HandleAsync(JsonElement message,CancellationToken token)
    {
        switch(Kind(message))
        {
            case "session.output_audio.delta":
                byte[] sound=Convert.FromBase64String(message.GetProperty("delta").GetString()!);
                // Silent chunks are kept only within 180 ms after the last voiced chunk. A silent
                // chunk 100 ms after voice is buffered, one 250 ms after is dropped, and silence
                // before any voice is dropped.
                bool voiced=LivePcm.LastVoicedByte(sound)>0;
                if(voiced)
                {
                    lastOutput=DateTimeOffset.UtcNow;
                    gotVoice=true;
                }
                if(voiced||gotVoice&&(DateTimeOffset.UtcNow-lastOutput).TotalMilliseconds<180)
                {
                    output.Append(sound);
                }
                break;
            case "session.output_transcript.delta":
                string outgoing=message.GetProperty("delta").GetString()??"";
                // One assistant turn is capped at 12,000 caption characters.
                if(caption.Length+outgoing.Length>12_000)
                {
                    throw new IOException("Die GPT-Live-Ausgabe ist ungewöhnlich lang.");
                }
                caption.Append(outgoing);
                lastCaption=DateTimeOffset.UtcNow;
                if(playing)
                {
                    // While speaking, the current question text follows the growing caption so
                    // progress reports show it live.
                    current=current with{Text=caption.ToString()};
                    Report(VoiceInterviewState.Speaking,"ANNA spricht · Mikrofon aus",user?.Text??"");
                }
                break;
            case "session.input_transcript.delta":
                // A transcript can arrive before the microphone level registers speech; then the
                // answer is opened here. Text arriving when not listening and with no open answer
                // is dropped.
                EnsureNewAnswer();
                if(user is null&&listening)
                {
                    user=dialogue.BeginAnswer();
                    newAnswer=true;
                }
                if(user is not null)
                {
                    user.Append(message.GetProperty("delta").GetString()??"");
                    lastTranscript=DateTimeOffset.UtcNow;
                    empty=0;
                    if(listening)
                    {
                        Report(VoiceInterviewState.Listening,"Mikrofon an · Bitte antworten Sie jetzt",user.Text);
                    }
                }
                break;
            case "session.delegation.created":
                string delegationId=message.GetProperty("delegation").GetProperty("id").GetString()!;
                // The reply is sent with the delegation id so the server can match it to that
                // delegation.
                await connection.SendAsync(GptLiveConnection.Instruction("Es gibt keinen Hintergrundagenten. Führe die Voranamnese selbst fort. Stelle genau eine noch offene passende Frage oder fasse die Angaben zum Abschluss zusammen. Keine Werkzeuge und keine Delegation verwenden.",delegationId),token);
                break;
            case "error":
                throw new IOException("GPT-Live hat einen Steuerbefehl abgelehnt. Bitte Test pausieren und erneut starten.");
        }
    }
    /// <summary>
    /// Lowercases, drops every character that is neither letter nor whitespace, trims, then needs
    /// an exact match. "Bitte beenden!" matches; "Bitte jetzt beenden" and a doubled inner space do
    /// not.
    /// </summary>
    public static bool IsFinishRequest(string text)
    {
        string value=new string(text.ToLowerInvariant().Where(c=>char.IsLetter(c)||char.IsWhiteSpace(c)).ToArray()).Trim();
        return value=="befragung beenden"||
            value=="gespräch beenden"||
            value=="bitte beenden"||
            value=="ich möchte die befragung beenden"||
            value=="ich möchte das gespräch beenden";
    }
    /// <summary>
    /// Records usage seconds only when finite and non-negative. session.closed sets Finalized and
    /// completes closed without being queued; every other message is queued, usage updates
    /// included. End of stream or any failure other than own cancellation sets fault.
    /// </summary>
    async Task ReceiveLoopAsync(CancellationToken token)
    {
        try
        {
            while(await connection.ReceiveAsync(token) is{} message)
            {
                string kind=Kind(message);
                if(kind is "session.usage.updated"or"session.closed")
                {
                    if(message.TryGetProperty("usage",out JsonElement usage)&&usage.TryGetProperty("seconds",out JsonElement seconds)&&
                       seconds.TryGetDouble(out double value)&&!double.IsNaN(value)&&!double.IsInfinity(value)&&value>=0)
                    {
                        VoiceSeconds=value;
                    }
                    if(kind=="session.closed")
                    {
                        Finalized=true;
                        closed.TrySetResult();
                        return;
                    }
                }
                await incoming.Writer.WriteAsync(message,token);
            }
            fault.TrySetResult();
        }
        catch(OperationCanceledException)when(token.IsCancellationRequested)
        {
        }
        catch
        {
            fault.TrySetResult();
        }
    }
    /// <summary>
    /// Each chunk is sent base64-encoded in its own append message; a send failure sets fault, own
    /// cancellation is silent.
    /// </summary>
    async Task SendAudioAsync(CancellationToken token)
    {
        try
        {
            await foreach(byte[] bytes in input.Reader.ReadAllAsync(token))
            {
                await connection.SendAsync(new{type="session.input_audio.append",audio=Convert.ToBase64String(bytes)},token);
            }
        }
        catch(OperationCanceledException)when(token.IsCancellationRequested)
        {
        }
        catch
        {
            fault.TrySetResult();
        }
    }
    /// <summary>
    /// Messages without a type yield null and fall through every case in HandleAsync.
    /// </summary>
    static string Kind(JsonElement message)=>message.TryGetProperty("type",out var value)?value.GetString():null;
    /// <summary>
    /// Called from the audio side, so it only enqueues and never blocks.
    /// </summary>
    void OnMicrophoneInput(byte[] bytes)
    {
        if(!input.Writer.TryWrite(bytes))
        {
            fault.TrySetResult();
        }
    }
    void OnAudioFailed()
    {
        fault.TrySetResult();
    }
}
