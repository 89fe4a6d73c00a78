/*
 * Runs one dashboard per session: `--preview <path>` saves a preview and exits, a later launch
 * signals the running one to come forward, and the first launch runs the main form.
 */
namespace ANNA;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 2 && args[0] == "--preview")
        {
            PreviewCapture.Save(args[1]);
            return;
        }
        // firstInstance is false when another process already holds this name.
        using var single = new Mutex(true, @"Local\Sytezo.ANNA.GptLiveTest", out var firstInstance);
        if (!firstInstance)
        {
            // Without that event the running instance can't be activated, so a message is shown.
            if (EventWaitHandle.TryOpenExisting(@"Local\Sytezo.ANNA.Activate", out var activation))
                using (activation)
                {
                    activation.Set();
                    return;
                }
            MessageBox.Show("Eine ältere ANNA-Version ist noch geöffnet. Bitte diese beenden und ANNA erneut starten.", "ANNA");
            return;
        }
        using var activateRequested = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\Sytezo.ANNA.Activate");
        using var form = new MainForm(false);
        // Each Set wakes this pool callback, which marshals to the UI thread and raises the last
        // visible, enabled owned form, else the main form.
        var waiter = ThreadPool.RegisterWaitForSingleObject(activateRequested, (_, _) =>
        {
            try
            {
                if (form.IsHandleCreated && !form.IsDisposed)
                    form.BeginInvoke(() => StartupWindowActivation.BringForward(form.OwnedForms.LastOrDefault(f => f.Visible && f.Enabled) ?? form));
            }
            catch (InvalidOperationException)
            {
                // Dashboard wurde beendet, während ein zweiter Starter noch wartete.
            }
        }, null, Timeout.Infinite, false);
        try
        {
            Application.Run(form);
        }
        finally
        {
            // Stops callbacks before the form and event are disposed.
            waiter.Unregister(null);
        }
    }
}
