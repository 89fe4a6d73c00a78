/*
 * Runs a full voice interview against a local router. Patient speaks the answers into a WAV file
 * that the microphone reads through ANNA_MICROPHONE_FILE, and starts a VoiceRouter from their
 * transcript, with its address put in ANNA_VOICE_ENDPOINT. ConverseAsync builds connection, audio
 * device, playback and GeminiLiveInterview and runs it until it ends or its token is cancelled; an
 * optional watch sees each progress report and can pause or interrupt. The resulting
 * InterviewSession is then checked, summarized, archived and exported. Dispose stops the router,
 * clears the variables and deletes the folder.
 */
using System.Diagnostics;
using System.Text.Json;
using Sytezo.StandIns;

namespace ANNA.Tests;

/// The voice pre-anamnesis joined as the program joins it (behind the licence check): GeminiLiveInterview with
/// GeminiLiveConnection to the voice-router stand-in, LiveAudioDevice on the stand-in audio device, GeminiSpeechPlayback.
public sealed class VoiceConversationTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "anna-voice-" + Guid.NewGuid().ToString("N"))).FullName;
    /// <summary>
    /// Set by Patient; stays null in tests that never call it.
    /// </summary>
    private VoiceRouter? router;

    [Fact]
    public async Task SpokenAnswersBecomeACompleteSessionThatIsArchivedAndExported()
    {
        string[] answers = ["Ich habe seit drei Tagen Kopfschmerzen.", "Nein, sonst nichts."];
        Patient(answers);
        var session = new InterviewSession();

        var interview = await ConverseAsync(session);

        Assert.Equal(VoiceInterviewState.Complete, interview.State);
        Assert.True(session.IsComplete && !session.HandoffRequired && interview.Finalized);
        // The user turns must equal the spoken answers, in order.
        Assert.Equal(answers, session.Live!.Turns.Where(t => t.Role == "user").Select(t => t.Text));
        Assert.All(answers, answer => Assert.Contains(answer, session.Live.Summary));
        // The record is saved, loaded back by its Id and exported, so the spoken answer must
        // survive the whole archive path.
        var archive = new AnamnesisArchive(Path.Combine(folder, "Archiv"));
        var record = AnamnesisRecord.FromVoice(session, new("Erika", "Muster", "14.05.1980", "weiblich"));
        archive.Save(record);
        var export = Path.Combine(folder, AnamnesisExport.FileName(record.Patient) + ".txt");
        AnamnesisExport.Write(export, archive.Load(record.Id));
        Assert.Contains(answers[0], File.ReadAllText(export));
    }

    [Fact]
    public async Task PauseKeepsTheAnswerAndAbortEndsWithAnInterruptedSummary()
    {
        string[] answers = ["Ich habe Rückenschmerzen.", "Nein."];
        Patient(answers);
        var session = new InterviewSession();

        // Cancelling once the interview listens after the first answer must end the run as Paused,
        // with that answer kept.
        var paused = await ConverseAsync(session, (_, progress, cancel) =>
        {
            if (progress.State == VoiceInterviewState.Listening && session.Live!.AnswerCount == 1) cancel.Cancel();
        });
        Assert.Equal(VoiceInterviewState.Paused, paused.State);
        Assert.False(session.IsComplete);
        Assert.Equal(answers[0], session.Live!.Turns.Single(t => t.Role == "user").Text);

        // A second run on the same session resumes it. On its first Listening report it requests
        // an interruption with a reason and cancels, which must end in Handoff.
        var aborted = await ConverseAsync(session, (interview, progress, cancel) =>
        {
            if (progress.State != VoiceInterviewState.Listening) return;
            interview.RequestInterruption("Befragung durch das Praxis-Team beendet.");
            cancel.Cancel();
        });
        Assert.Equal(VoiceInterviewState.Handoff, aborted.State);
        Assert.True(session.IsComplete && session.HandoffRequired && session.Live.Interrupted);
        Assert.Equal("ki", session.Live.SummarySource);
        // The trailing period is trimmed because the summary may rephrase the end of the answer.
        Assert.Contains(answers[0].TrimEnd('.'), session.Live.Summary);
        Assert.Contains("Grund: Befragung durch das Praxis-Team beendet.", session.Summary());
    }

    [Fact]
    public void SkippedAndUnclearAnswersStayInTheSummaryForStaff()
    {
        var session = new InterviewSession();
        // The first question is skipped; Apply then adds a follow-up question for the current
        // session version, and that answer is marked not understood. Both must appear in Summary
        // with a note for staff.
        session.Submit("", AnswerState.Skipped);
        session.Apply(new(InterviewAction.Ask, "Haben Sie weitere Beschwerden?", "Begleitbeschwerden"), session.Version);
        session.Submit("", AnswerState.NotUnderstood);

        var summary = session.Summary();
        Assert.Contains("Was führt Sie zu uns? — Übersprungen; keine Aussage erhoben.", summary);
        Assert.Contains("Haben Sie weitere Beschwerden? — Antwort unklar; bitte persönlich nachfragen.", summary);
    }

    [Fact]
    public void MicrophoneAudioIsResampledToEvenlySpacedSamples()
    {
        // A ramp of 12 samples, 0 to 132 in steps of 12.
        var ramp = Enumerable.Range(0, 12).SelectMany(i => BitConverter.GetBytes((short)(i * 12))).ToArray();
        var message = JsonSerializer.SerializeToElement(GeminiLiveConnection.Audio(ramp));
        var pcm = Convert.FromBase64String(message.GetProperty("realtimeInput").GetProperty("audio").GetProperty("data").GetString()!);
        var samples = Enumerable.Range(0, pcm.Length / 2).Select(i => BitConverter.ToInt16(pcm, 2 * i)).ToArray();
        // After conversion every step between neighbouring samples must be exactly 18, so the
        // samples are evenly spaced along the ramp.
        Assert.All(samples.Zip(samples.Skip(1), (a, b) => b - a), step => Assert.Equal(18, step));
    }

    public void Dispose()
    {
        router?.Dispose();
        Environment.SetEnvironmentVariable("ANNA_VOICE_ENDPOINT", null);
        Environment.SetEnvironmentVariable("ANNA_MICROPHONE_FILE", null);
        Directory.Delete(folder, true);
    }

    /// Speaks the answers (espeak-ng, sox) into the stand-in microphone's file, each after a pause for ANNA's question,
    /// and starts the voice-router stand-in with their transcript.
    private void Patient(string[] answers)
    {
        var parts = new List<string>();
        for (var i = 0; i < answers.Length; i++)
        {
            var spoken = Path.Combine(folder, $"answer{i}.wav");
            // espeak-ng speaks each answer with a German voice; sox converts it to 24 kHz mono
            // 16-bit, -G guards against clipping, and pad 3 puts 3 seconds of silence before the
            // answer.
            Run("espeak-ng", $"-v de -w \"{spoken}\" \"{answers[i]}\"");
            Run("sox", $"-G \"{spoken}\" -r 24000 -c 1 -b 16 \"{spoken}.24k.wav\" pad 3");
            parts.Add($"\"{spoken}.24k.wav\"");
        }
        var microphone = Path.Combine(folder, "microphone.wav");
        // All parts are joined into the single file the microphone plays; the transcript is stored
        // next to it with a .txt extension.
        Run("sox", string.Join(" ", parts) + $" \"{microphone}\"");
        File.WriteAllLines(Path.ChangeExtension(microphone, ".txt"), answers);
        router = new VoiceRouter(Path.ChangeExtension(microphone, ".txt"));
        // Start returns the router's address, which the connection reads from ANNA_VOICE_ENDPOINT.
        Environment.SetEnvironmentVariable("ANNA_VOICE_ENDPOINT", router.Start().ToString());
        Environment.SetEnvironmentVariable("ANNA_MICROPHONE_FILE", microphone);
    }

    private static void Run(string program, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false })!;
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static async Task<GeminiLiveInterview> ConverseAsync(InterviewSession session,
        Action<GeminiLiveInterview, VoiceInterviewProgress, CancellationTokenSource>? watch = null)
    {
        var settings = new AnnaSettings { Email = "praxis@example.org", License = "ANNA-TEST-0001" };
        using var cancel = new CancellationTokenSource();
        await using var connection = new GeminiLiveConnection(settings);
        using var device = new LiveAudioDevice(-1);
        using var playback = new GeminiSpeechPlayback(device);
        GeminiLiveInterview? interview = null;
        // The progress lambda reads interview only when it runs, so it sees the instance assigned
        // here.
        interview = new GeminiLiveInterview(session, settings, connection, device, playback,
            new Watch(progress => watch?.Invoke(interview!, progress, cancel)), audioOnly: true);
        await interview.RunAsync(cancel.Token);
        return interview;
    }

    /// <summary>
    /// Calls report synchronously, unlike Progress&lt;T&gt;, which posts to the captured
    /// synchronization context.
    /// </summary>
    private sealed class Watch(Action<VoiceInterviewProgress> report) : IProgress<VoiceInterviewProgress>
    {
        public void Report(VoiceInterviewProgress value) => report(value);
    }
}
