// Stand-in for NAudio 1.10's winmm microphone (WaveIn, WaveInEvent): it "records" the PCM or WAV file named by
// ANNA_MICROPHONE_FILE (already in the recording format, for ANNA 24 kHz mono 16 bit) in BufferMilliseconds chunks
// at real-time pace, then silence. Without that setting it records silence.
namespace NAudio.Wave;

public static class WaveIn
{
    public static int DeviceCount => 1;
    public static WaveInCapabilities GetCapabilities(int device) => new("Stand-in-Mikrofon (ANNA_MICROPHONE_FILE)");
}

public readonly struct WaveInCapabilities(string productName)
{
    public string ProductName { get; } = productName;
}

public sealed class WaveInEvent : IDisposable
{
    private RealTimeLoop? loop;
    public int DeviceNumber { get; set; }
    public WaveFormat WaveFormat { get; set; } = new(8000, 16, 1);
    public int BufferMilliseconds { get; set; } = 100;
    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        var file = Environment.GetEnvironmentVariable("ANNA_MICROPHONE_FILE");
        var pcm = string.IsNullOrEmpty(file) ? [] : Samples(File.ReadAllBytes(file));
        var size = WaveFormat.AverageBytesPerSecond * BufferMilliseconds / 1000 / WaveFormat.BlockAlign * WaveFormat.BlockAlign;
        var position = 0;
        loop = new RealTimeLoop(WaveFormat.AverageBytesPerSecond, size, () =>
        {
            var chunk = new byte[size];
            if (position < pcm.Length) Buffer.BlockCopy(pcm, position, chunk, 0, Math.Min(size, pcm.Length - position));
            position += size;
            DataAvailable?.Invoke(this, new WaveInEventArgs(chunk, size));
            return true;
        }, error => RecordingStopped?.Invoke(this, new StoppedEventArgs(error)));
        loop.Start();
    }

    public void StopRecording() { loop?.Stop(); loop = null; }
    public void Dispose() => StopRecording();

    /// The samples of a WAV file's data chunk; any other file is taken as raw PCM.
    private static byte[] Samples(byte[] file)
    {
        if (file.Length < 12 || System.Text.Encoding.ASCII.GetString(file, 0, 4) != "RIFF") return file;
        for (var offset = 12; offset + 8 <= file.Length; offset += 8 + BitConverter.ToInt32(file, offset + 4) + 1 & ~1)
            if (System.Text.Encoding.ASCII.GetString(file, offset, 4) == "data")
                return file.Skip(offset + 8).Take(BitConverter.ToInt32(file, offset + 4)).ToArray();
        return [];
    }
}
