namespace ANNA;

/// Bounded queue of speech audio not yet delivered to the audio device; anything beyond
/// the limit is a stalled turn, not an answer the patient could hear in order.
public sealed class LiveOutputBuffer(int maximumBytes = 1_440_000)
{
    private readonly Queue<byte[]> frames = new();
    private int offset;
    public int Count { get; private set; }
    public void Append(byte[] pcm)
    {
        if (pcm.Length == 0 || pcm.Length % 2 != 0 || pcm.Length > 192_000)
            throw new InvalidDataException("Ungültiges GPT-Live-Audio.");
        if (Count + pcm.Length > maximumBytes)
            throw new IOException("Die Sprachausgabe wartet zu lange. Bitte den Test pausieren.");
        frames.Enqueue(pcm); Count += pcm.Length;
    }
    public byte[] Take(int maximum)
    {
        var requested = Math.Min(Count, maximum & ~1);
        var result = new byte[requested];
        var copied = 0;
        while (copied < requested)
        {
            var current = frames.Peek();
            var length = Math.Min(current.Length - offset, requested - copied);
            Buffer.BlockCopy(current, offset, result, copied, length);
            copied += length; offset += length; Count -= length;
            if (offset == current.Length) { frames.Dequeue(); offset = 0; }
        }
        return result;
    }
    public void Clear() { frames.Clear(); offset = Count = 0; }
}
