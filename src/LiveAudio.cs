/*
 * Couples one 24 kHz 16-bit mono NAudio capture stream with one playback stream in the same
 * format, with no conversion between them. Each captured block goes to Input, but it becomes
 * same-length silence while the microphone is disabled or voiced output is still playing, and loud
 * blocks stamp LastSpeech. WriteOutput queues PCM into a bounded buffer and records the byte
 * position of its last voiced sample. The speaker pulls through MeteredProvider into Read, which
 * advances readPosition and logs a level per frame, and device stops raise Failed only between
 * Start and Stop.
 */
using NAudio.Wave;

namespace ANNA;

/// Full-duplex PCM16/24kHz microphone and speaker without conversion or resampling.
public sealed partial class LiveAudioDevice : ILiveAudio, IDisposable
{
    public const int SampleRate = 24_000;
    private readonly WaveInEvent microphone;
    private readonly WaveOutEvent speaker = new() { DesiredLatency = 100 };
    /// <summary>
    /// Six seconds at 48,000 bytes per second caps the buffer at 288,000 bytes, which WriteOutput
    /// checks. ReadFully pads short reads with silence, so the speaker keeps running and
    /// readPosition keeps advancing when nothing is queued.
    /// </summary>
    private readonly BufferedWaveProvider buffer = new(new WaveFormat(SampleRate, 16, 1))
    { BufferDuration = TimeSpan.FromSeconds(6), ReadFully = true };
    private readonly object meterLock = new();
    private readonly Queue<(long Start, long End, float Level)> meter = new();
    private long readPosition, outputEnd, lastSpeechTicks;
    private int enabled, stopped = 1;
    public event Action<byte[]>? Input;
    public event Action? Failed;
    public SpeechPlayback Playback { get; }
    /// Keeps the microphone active without letting the patient's own voice re-enter it locally; GPT Realtime owns barge-in.
    public bool MicrophoneEnabled
    {
        get => Volatile.Read(ref enabled) == 1;
        set => Volatile.Write(ref enabled, value ? 1 : 0);
    }
    /// Local speech activity. It never drives interruption, because mixing local and remote Realtime
    /// interruptions duplicates the hidden state; it only marks a response stale before the model hears it.
    public DateTimeOffset LastSpeech => new(Interlocked.Read(ref lastSpeechTicks), TimeSpan.Zero);

    /// <summary>
    /// True only while running and while the speaker has not yet played past outputEnd, the byte
    /// offset of the last voiced sample written.
    /// </summary>
    public bool IsSpeaking => Volatile.Read(ref stopped) != 1
        && speaker.GetPosition() < Interlocked.Read(ref outputEnd);

    public LiveAudioDevice(int device)
    {
        microphone = new WaveInEvent { DeviceNumber = device, WaveFormat = new WaveFormat(SampleRate, 16, 1), BufferMilliseconds = 50 };
        Playback = new SpeechPlayback(LevelAtOutputPosition);
        speaker.Init(new MeteredProvider(this));
        microphone.DataAvailable += (_, e) =>
        {
            if (Volatile.Read(ref stopped) == 1) return;
            // The array starts zeroed, so when copying is skipped a silent block of the same
            // length still reaches Input.
            var raw = new byte[e.BytesRecorded];
            if (MicrophoneEnabled && !IsSpeaking)
            {
                Buffer.BlockCopy(e.Buffer, 0, raw, 0, raw.Length);
                // RMS above 200 counts as local speech.
                if (Energy(raw) > 200) Interlocked.Exchange(ref lastSpeechTicks, DateTimeOffset.UtcNow.Ticks);
            }
            Input?.Invoke(raw);
        };
        microphone.RecordingStopped += (_, e) => { if (Volatile.Read(ref stopped) == 0) Failed?.Invoke(); };
        speaker.PlaybackStopped += (_, e) => { if (Volatile.Read(ref stopped) == 0) Failed?.Invoke(); };
    }

    public void Start()
    {
        // Cleared before starting so that the callbacks run; on failure Stop sets it back and the
        // error is rethrown as an IOException.
        Interlocked.Exchange(ref stopped, 0);
        try { speaker.Play(); microphone.StartRecording(); }
        catch { Stop(); throw new IOException("Mikrofon oder Lautsprecher konnte nicht gestartet werden. Bitte Windows-Audiogeräte prüfen."); }
    }

    public void WriteOutput(byte[] pcm)
    {
        if (pcm.Length == 0 || pcm.Length % 2 != 0 || pcm.Length > 192_000) throw new InvalidDataException("Ungültiges GPT-Live-Audio.");
        lock (meterLock)
        {
            if (buffer.BufferedBytes + pcm.Length > buffer.BufferLength)
                throw new IOException("Sprachausgabe ist zu langsam. Test wurde angehalten.");
            var speech = LivePcm.LastVoicedByte(pcm);
            // For example, readPosition 48,000, 24,000 bytes buffered and the last voiced byte at
            // 9,600 give an outputEnd of 81,600.
            if (speech > 0) Interlocked.Exchange(ref outputEnd, readPosition + buffer.BufferedBytes + speech);
            buffer.AddSamples(pcm, 0, pcm.Length);
        }
    }

    private int Read(byte[] target, int offset, int count)
    {
        lock (meterLock)
        {
            var read = buffer.Read(target, offset, count);
            for (var frame = 0; frame < read; frame += 960)
            {
                var length = Math.Min(960, read - frame);
                // Each 960-byte frame is 20 ms; an RMS of 1,930 gives sqrt((1,930 − 180) / 7,000)
                // = 0.5, and an RMS at or below 180 gives 0.
                var level = (float)Math.Clamp(Math.Sqrt(Math.Max(0, Energy(target.AsSpan(offset + frame, length)) - 180) / 7000), 0, 1);
                meter.Enqueue((readPosition + frame, readPosition + frame + length, level));
            }
            while (meter.Count > 400) meter.Dequeue();
            readPosition += read;
            return read;
        }
    }

    private static double Energy(ReadOnlySpan<byte> bytes)
    {
        double sum = 0;
        for (var i = 0; i + 1 < bytes.Length; i += 2)
        {
            var sample = BitConverter.ToInt16(bytes.Slice(i, 2));
            sum += sample * sample;
        }
        // An odd trailing byte is skipped, and fewer than two bytes give 0.
        return bytes.Length >= 2 ? Math.Sqrt(sum / (bytes.Length / 2)) : 0;
    }

    public void Stop()
    {
        // Only the first call proceeds, and setting stopped first keeps the stop events that
        // follow from raising Failed.
        if (Interlocked.Exchange(ref stopped, 1) == 1) return;
        MicrophoneEnabled = false;
        Playback.Stop();
        // The speaker is stopped and the buffer cleared even if StopRecording throws.
        try { microphone.StopRecording(); }
        finally { speaker.Stop(); buffer.ClearBuffer(); }
    }

    public void Dispose() { Stop(); microphone.Dispose(); speaker.Dispose(); }

    private sealed class MeteredProvider(LiveAudioDevice owner) : IWaveProvider
    {
        public WaveFormat WaveFormat => owner.buffer.WaveFormat;
        public int Read(byte[] buffer, int offset, int count) => owner.Read(buffer, offset, count);
    }
}
