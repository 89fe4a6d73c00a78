/*
 * Settings page for copying finished anamneses to a network folder. The constructor stacks its
 * controls in a one-column table with fixed row heights, then loads the given options through
 * Saved. Saved keeps those options as the baseline and clears the password box. Snapshot builds
 * new options from the fields, and it takes over the stored password only when the box is empty
 * and the user name is unchanged.
 */
namespace ANNA;

// "Netzwerkübertragung" tab of the settings; a stored password is not shown and stays while the field is left empty.
public sealed class WindowsNetworkSettings : UserControl
{
    private readonly FormCheckBox enabled = new() { Name = "networkTransferEnabled", Text = "Abgeschlossene Anamnesen in einen Netzwerkordner übertragen", BackColor = AnnaTheme.Canvas };
    private readonly TextBox directory = SettingsForm.Entry("", "networkDirectory"), user = SettingsForm.Entry("", "networkWindowsUser"), password = SettingsForm.Entry("", "networkPassword");
    private readonly ComboBox format = new() { Name = "networkFormat", DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
    private readonly Label status = AnnaTheme.Label("", 11);
    private WindowsNetworkOptions saved = new();

    public WindowsNetworkSettings(WindowsNetworkOptions options)
    {
        Name = "windowsNetworkSettings";
        Dock = DockStyle.Fill;
        BackColor = AnnaTheme.Canvas;
        password.UseSystemPasswordChar = true;
        format.Items.AddRange(["PDF", "TXT"]);
        var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 0 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var (child, height) in new (Control, int)[]
        {
            (enabled, 76), (AnnaTheme.Label("Netzwerkordner, z. B. \\\\Server\\Freigabe\\Anamnesen", 12, true), 34), (directory, 54),
            (AnnaTheme.Label("Dateiformat", 12, true), 34), (format, 54),
            (AnnaTheme.Label("Windows-Benutzer (optional, z. B. SERVER\\praxis)", 12, true), 34), (user, 54),
            (AnnaTheme.Label("Kennwort", 12, true), 34), (password, 54), (status, 44),
            (AnnaTheme.Label("Ohne Windows-Benutzer gelten die Rechte des angemeldeten Windows-Kontos. PDF und TXT im Netzwerkordner sind unverschlüsselt; das Kennwort wird verschlüsselt in den Einstellungen gespeichert.", 11), 110)
        })
        {
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            child.Dock = DockStyle.Fill; child.Margin = new Padding(0, 0, 0, 12);
            // RowCount starts at 0 and grows by one per child, so each control gets its own row,
            // with its height taken from the tuple.
            layout.Controls.Add(child, 0, layout.RowCount++);
        }
        Controls.Add(layout);
        Saved(options);
    }

    public WindowsNetworkOptions Snapshot()
    {
        var name = user.Text.Trim();
        // For example, the saved user is "SERVER\praxis" with a password. If the box stays empty
        // and the name is unchanged, the stored password is kept. If the name is changed or
        // cleared, the password becomes empty, so a saved password is never carried over to
        // another user name.
        var secret = password.Text.Length > 0 ? password.Text : name.Length > 0 && name == saved.WindowsUserName ? saved.Password : "";
        // Any format selection other than a present item falls back to "PDF".
        return new(directory.Text.Trim(), format.SelectedItem?.ToString() ?? "PDF", name, "", secret) { Enabled = enabled.Checked };
    }

    public void Saved(WindowsNetworkOptions options)
    {
        saved = options;
        enabled.Checked = options.Enabled;
        directory.Text = options.Directory;
        format.SelectedItem = options.Format == "TXT" ? "TXT" : "PDF";
        user.Text = options.WindowsUserName;
        // The box is cleared so the stored secret is never displayed; the status line only says
        // whether one exists.
        password.Clear();
        status.Text = options.Password.Length > 0 ? "Kennwort gespeichert · zum Beibehalten leer lassen." : "";
    }
}
