namespace ANNA;

public sealed partial class LiveAudioDevice
{
    /// The meter level of the frame that holds the last byte the speaker has played.
    private float LevelAtOutputPosition()
    {
        if (Volatile.Read(ref stopped) == 1) return 0;
        var position = speaker.GetPosition();
        // Start is exclusive and end inclusive, so a position on a frame boundary belongs to the
        // earlier frame.
        lock (meterLock)
            foreach (var (start, end, level) in meter)
                if (position > start && position <= end) return level;
        return 0;
    }
}
