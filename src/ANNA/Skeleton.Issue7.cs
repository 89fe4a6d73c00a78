// SKELETON (issue 7, voice): placeholder declarations so that the project compiles; replace with the real types.
namespace ANNA;
public sealed class SpeechPlayback : IDisposable
{
    public SpeechPlayback(Func<float> level) { }
    public SpeechPlayback(VoiceAudio audio, Func<long> position) { }
    public void Stop() { }
    public void Dispose() { }
}
public sealed partial class LiveAudioDevice
{
    private float LevelAtOutputPosition() => 0;
}
public sealed class AnnaAvatar : Control
{
    public AnnaAvatar() { Name = "annaAvatar"; }
    public double? PreviewTime { get; set; }
    public float? PreviewMouthOpening { get; set; }
    public bool Thinking { get; private set; }
    public void SetThinking(bool thinking) => Thinking = thinking;
    public void SetSpeechPlayback(SpeechPlayback? playback) { }
    public float MouthOpening => 0;
    public long AnimationFrames => 0;
    public bool AnimationRunning => false;
    public Rectangle ThoughtBubbleBounds => Rectangle.Empty;
}
public static class GptLiveConnection
{
    public static object Start(InterviewSession session) => new { };
    public static object StartPlanned(InterviewSession session) => new { };
    public static object Commentary(string text, string? delegation = null) => new { };
    public static object Instruction(string text, string? delegation = null) => new { };
    public static string OpeningInstruction(InterviewSession session) => "";
}
public sealed partial class MainForm
{
    Task RunInterviewAsync(int version, CancellationToken token) => Task.CompletedTask;
}
