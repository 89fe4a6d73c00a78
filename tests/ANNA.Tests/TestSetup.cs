using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;

// Windows Forms under Mono is not thread-safe: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ANNA.Tests;

/// Mono posts every Windows Forms await continuation to the thread that first used its synchronization context,
/// so the tests that show forms all run on this one thread, which also pumps their messages.
static class Ui
{
    /// <summary>
    /// Queue of test bodies for the single UI thread, which takes them in order.
    /// </summary>
    static readonly BlockingCollection<Action> work = new();

    static Ui()
    {
        var thread = new Thread(() =>
        {
            // Set before any form is created, so that await continuations come back to this
            // thread.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            foreach (var action in work.GetConsumingEnumerable()) action();
        }) { IsBackground = true };
        // Windows Forms needs a single-threaded apartment.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public static void Run(Action test) => Run(() => { test(); return Task.CompletedTask; });

    public static void Run(Func<Task> test)
    {
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        work.Add(() =>
        {
            try
            {
                var task = test();
                // Blocking on the task would deadlock, because its continuations are posted to
                // this thread. So messages are pumped until it completes.
                while (!task.IsCompleted) { Application.DoEvents(); Thread.Sleep(5); }
                task.GetAwaiter().GetResult();
            }
            catch (Exception exception) { error = ExceptionDispatchInfo.Capture(exception); }
            finally { done.Set(); }
        });
        done.Wait();
        // Rethrows on the xUnit thread with the original stack trace.
        error?.Throw();
    }
}
