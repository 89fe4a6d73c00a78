/*
 * Builds the about dialog as a single-column table of logo, version line, description, contact
 * block, update status and a row of action buttons. The caller supplies the status text and an
 * async update-check callback, and the form only toggles the check button around that callback.
 * When the form loads, its minimum and current size are shrunk to fit the working area of its
 * screen.
 */
using System.Diagnostics;

namespace ANNA;

internal sealed class AboutForm : Form
{
    public AboutForm(string updateStatus, Func<Task> checkUpdates)
    {
        Name = "aboutForm"; Text = "Über ANNA"; BackColor = AnnaTheme.Canvas; Font = new Font("Segoe UI", 12f);
        ClientSize = new Size(850, 760); MinimumSize = new Size(720, 680); StartPosition = FormStartPosition.CenterParent;
        AnnaBrand.ApplyIcon(this);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, RowCount = 6 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Five rows have fixed heights totalling 499 px; the percent row, which holds the contact
        // block, takes all remaining height, so only that row shrinks when the window gets
        // smaller.
        foreach (var style in new[] { new RowStyle(SizeType.Absolute, 170), new RowStyle(SizeType.Absolute, 58), new RowStyle(SizeType.Absolute, 110), new RowStyle(SizeType.Percent, 100), new RowStyle(SizeType.Absolute, 85), new RowStyle(SizeType.Absolute, 76) }) root.RowStyles.Add(style);
        var logo = new PictureBox { Name = "annaLogo", Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = AnnaBrand.Logo(), BackColor = Color.Transparent, AccessibleName = "ANNA Logo" };
        // Releases the logo bitmap together with the picture box, because disposing the control
        // does not dispose its Image.
        logo.Disposed += delegate { logo.Image?.Dispose(); };
        root.Controls.Add(logo, 0, 0);
        var version = AnnaTheme.Label(AppVersion.Display, 15, true);
        version.Name = "aboutVersion";
        root.Controls.Add(version, 0, 1);
        root.Controls.Add(AnnaTheme.Label("Sprachgeführte Voranamnese und Patientenfragebögen.\nLokales verschlüsseltes Anamnesearchiv. KI-Verbindungen über Sytezo.", 12), 0, 2);
        root.Controls.Add(AnnaTheme.Label("Sytezo GmbH\nMusterweg 1 · 12345 Beispielstadt\n\nEntwicklung: Dr. Jonas Beispiel\nKontakt: kontakt@beispiel-software.example", 12), 0, 3);
        var status = AnnaTheme.Label(updateStatus, 11);
        status.Name = "aboutUpdateStatus";
        root.Controls.Add(status, 0, 4);
        var actions = AnnaTheme.Actions();
        // Created with an empty action; the real handler is attached to Click below so that it can
        // await the callback.
        var check = AnnaTheme.Button("Auf Updates prüfen", () => { });
        check.Name = "checkUpdates";
        // Disabling the button while the callback runs prevents overlapping checks. The finally
        // block re-enables it even if the callback throws, but skips this once the form has been
        // disposed, for example after it was closed mid-check.
        check.Click += async (_, _) => { check.Enabled = false; try { await checkUpdates(); } finally { if (!IsDisposed) { check.Enabled = true; } } };
        actions.Controls.Add(check);
        // Opens the help page through the shell. If no handler can open it, a Win32Exception is
        // raised, and the user is told to open the address by hand.
        var help = AnnaTheme.Button("Hilfechat", () => { try { Process.Start(new ProcessStartInfo("https://www.sytezo.example/hilfe-anna.php") { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception) { MessageBox.Show(this, "Bitte www.sytezo.example/hilfe-anna.php im Browser öffnen.", "ANNA · Hilfe"); } });
        help.Name = "openHelpChat";
        actions.Controls.Add(help);
        // Unlike the help button, a failure to open this page is silently ignored.
        actions.Controls.Add(AnnaTheme.Button("Website", () => { try { Process.Start(new ProcessStartInfo("https://www.sytezo.example/download-anna.php") { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception) { } }));
        actions.Controls.Add(AnnaTheme.Button("Schließen", Close));
        root.Controls.Add(actions, 0, 5);
        Controls.Add(root);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var bounds = Screen.FromControl(this).WorkingArea;
        // MinimumSize is lowered first, because a Size below the minimum would be raised back.
        // Example: a 1280×640 working area turns the minimum 720×680 into 720×640, and the size
        // 850×760 into 850×640.
        MinimumSize = new Size(Math.Min(MinimumSize.Width, bounds.Width), Math.Min(MinimumSize.Height, bounds.Height));
        Size = new Size(Math.Min(Width, bounds.Width), Math.Min(Height, bounds.Height));
    }
}
