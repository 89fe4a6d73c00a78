// Stand-in for the winmm device clock of NAudio 1.10: hands out audio chunks as fast as a sound card would.
using System.Diagnostics;

namespace NAudio.Wave;

/// Calls `chunk` on its own thread each time another `chunkBytes` of audio time has passed, until it returns false
/// or Stop is called; then `stopped` gets the exception that ended it, if any.
internal sealed class RealTimeLoop(int bytesPerSecond, int chunkBytes, Func<bool> chunk, Action<Exception?> stopped)
{
    private readonly CancellationTokenSource running = new();

    public void Start() => new Thread(Run) { IsBackground = true, Name = "NAudio stand-in" }.Start();
    public void Stop() => running.Cancel();

    private void Run()
    {
        Exception? error = null;
        try
        {
            var clock = Stopwatch.StartNew();
            long done = 0;
            while (!running.IsCancellationRequested)
            {
                if (clock.ElapsedTicks * bytesPerSecond / Stopwatch.Frequency - done < chunkBytes) { Thread.Sleep(5); continue; }
                if (!chunk()) break;
                done += chunkBytes;
            }
        }
        catch (Exception ex) { error = ex; }
        stopped(error);
    }
}
