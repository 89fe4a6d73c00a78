/*
 * Modal dialog that starts UpdateService.DownloadAsync once it is shown and reports progress in a
 * bar. While downloading is true, the abort button and closing the window only request
 * cancellation; the Shown handler closes the form once the download ends. Success sets
 * DialogResult OK with DownloadPath; cancellation stores Error and closes; other failures stay
 * open with the error shown and the button turned into Schließen.
 */
namespace ANNA;

internal sealed class UpdateDownloadForm : Form
{
    private readonly CancellationTokenSource cancel;
    private bool downloading;

    public UpdateDownloadForm(UpdateService service, UpdateRelease release, string folder, CancellationToken token)
    {
        Name = "updateDownloadForm"; Text = "ANNA · Update"; BackColor = AnnaTheme.Canvas; Font = new Font("Segoe UI", 12f);
        ClientSize = new Size(640, 280); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false; StartPosition = FormStartPosition.CenterParent;
        AnnaBrand.ApplyIcon(this);
        // Cancels when either the caller's token or the user's abort fires; disposed together with
        // the form.
        cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, RowCount = 3 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The status text takes the remaining height, the bar 40 px and the button row 76 px.
        foreach (var style in new[] { new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 40), new RowStyle(SizeType.Absolute, 76) }) root.RowStyles.Add(style);
        var status = AnnaTheme.Label($"Version {release.Version} · Build {release.Build} wird heruntergeladen und geprüft …", 12);
        status.Name = "updateDownloadStatus";
        root.Controls.Add(status, 0, 0);
        var bar = new ProgressBar { Name = "updateDownloadProgress", Dock = DockStyle.Fill, Maximum = 100 };
        root.Controls.Add(bar, 0, 1);
        var actions = AnnaTheme.Actions();
        // The action is empty because the click behaviour depends on the download state and is
        // attached below.
        var abort = AnnaTheme.Button("Abbrechen", () => { });
        abort.Name = "cancelUpdateDownload";
        // During a download the click only requests cancellation and disables itself; the close
        // happens in the cancellation path of the Shown handler.
        abort.Click += (_, _) => { if (downloading) { abort.Enabled = false; status.Text = "Download wird abgebrochen …"; cancel.Cancel(); } else Close(); };
        actions.Controls.Add(abort);
        root.Controls.Add(actions, 0, 2);
        Controls.Add(root);
        // Closing mid-download is refused and turned into cancellation so the download task never
        // outlives the form.
        FormClosing += (_, e) => { if (downloading) { e.Cancel = true; cancel.Cancel(); } };
        Shown += async (_, _) =>
        {
            downloading = true;
            try
            {
                // Progress created on the UI thread reports there, and the disposed check drops
                // reports that arrive after the form is gone.
                DownloadPath = await service.DownloadAsync(release, folder, new Progress<int>(p => { if (!bar.IsDisposed) bar.Value = Math.Min(100, p); }), cancel.Token);
                downloading = false;
                // downloading is cleared first because setting DialogResult closes the form, which
                // FormClosing would otherwise cancel.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Cleared before Close below, for the same reason.
                downloading = false;
                if (ex is OperationCanceledException)
                {
                    Error = "Update-Download abgebrochen oder Zeitüberschreitung.";
                    if (!IsDisposed) Close();
                    return;
                }
                // InvalidDataException messages are shown as they are; every other failure gets
                // the generic text.
                Error = ex is InvalidDataException ? ex.Message : "Das Update konnte nicht heruntergeladen werden. Bitte später erneut versuchen.";
                if (IsDisposed) return;
                status.Text = Error; status.ForeColor = AnnaTheme.Warning; bar.Visible = false;
                abort.Text = "Schließen"; abort.Enabled = true;
            }
        };
    }

    public string? DownloadPath { get; private set; }
    public string? Error { get; private set; }

    protected override void Dispose(bool disposing)
    {
        if (disposing) cancel.Dispose();
        base.Dispose(disposing);
    }
}
