namespace ANNA;

/// Loudness of the speech at the current playback position; ANNA's lips follow it.
public sealed class SpeechPlayback(Func<float> level) : IDisposable
{
    private volatile bool stopped;

    /// Plays nothing itself: reads the level of `audio` (PCM16 mono) at the byte position the caller reports.
    public SpeechPlayback(VoiceAudio audio, Func<long> position) : this(() => Loudness(audio, position())) { }

    public float Level => stopped ? 0 : level();

    public void Stop() => stopped = true;

    public void Dispose() => Stop();

    private static float Loudness(VoiceAudio audio, long position)
    {
        var start = (int)Math.Clamp(position & ~1L, 0, audio.Pcm.Length);
        var length = Math.Min(audio.SampleRate / 25, audio.Pcm.Length - start) & ~1;
        double sum = 0;
        for (var i = start; i < start + length; i += 2)
        {
            double sample = BitConverter.ToInt16(audio.Pcm, i);
            sum += sample * sample;
        }
        var rms = length > 0 ? Math.Sqrt(sum / (length / 2)) : 0;
        return (float)Math.Clamp(Math.Sqrt(Math.Max(0, rms - 180) / 7000), 0, 1);
    }
}
