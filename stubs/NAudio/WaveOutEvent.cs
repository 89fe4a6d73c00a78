// Stand-in for NAudio 1.10's winmm speaker (WaveOutEvent): it reads its provider at real-time pace in chunks of half
// the DesiredLatency, reports the bytes played through GetPosition and, when ANNA_SPEAKER_FILE names a file, writes
// what it played there as WAV.
namespace NAudio.Wave;

public sealed class WaveOutEvent : IDisposable
{
    private IWaveProvider? provider;
    private RealTimeLoop? loop;
    private long position;
    public int DesiredLatency { get; set; } = 300;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider) => provider = waveProvider;

    public void Play()
    {
        var source = provider ?? throw new InvalidOperationException("Must call Init first");
        var format = source.WaveFormat;
        var file = Environment.GetEnvironmentVariable("ANNA_SPEAKER_FILE");
        var writer = string.IsNullOrEmpty(file) ? null : new WaveFileWriter(file, format);
        var size = format.AverageBytesPerSecond * DesiredLatency / 2000 / format.BlockAlign * format.BlockAlign;
        var chunk = new byte[size];
        loop = new RealTimeLoop(format.AverageBytesPerSecond, size, () =>
        {
            var read = source.Read(chunk, 0, size);
            writer?.Write(chunk, 0, read);
            Interlocked.Add(ref position, read);
            return read > 0;
        }, error => { writer?.Dispose(); PlaybackStopped?.Invoke(this, new StoppedEventArgs(error)); });
        loop.Start();
    }

    public void Stop() { loop?.Stop(); loop = null; }
    public long GetPosition() => Interlocked.Read(ref position);
    public void Dispose() => Stop();
}
