/*
 * Returns the byte offset where the last block of 16-bit audio louder than an RMS of 80 ends, or 0
 * when no block is louder.
 */
namespace ANNA;

public static class LivePcm
{
    public static int LastVoicedByte(ReadOnlySpan<byte> pcm)
    {
        if (pcm.Length % 2 != 0) throw new InvalidDataException("PCM-Rahmen enthält ein unvollständiges Sample.");
        var last = 0;
        for (var offset = 0; offset < pcm.Length; offset += 960)
        {
            var length = Math.Min(960, pcm.Length - offset);
            double sum = 0;
            for (var i = offset; i < offset + length; i += 2)
            {
                double sample = BitConverter.ToInt16(pcm.Slice(i, 2));
                sum += sample * sample;
            }
            // Example: 480 samples of ±100 give an RMS of 100, so that block counts.
            if (Math.Sqrt(sum / (length / 2)) > 80) last = offset + length;
        }
        return last;
    }
}
