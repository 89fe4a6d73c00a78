/*
 * Shows the archive in a window: a tree of patients, each with their anamneses, a search box, the
 * report text, and buttons to copy, save and close. Headers are read once from the archive when
 * the window is built, and filtering works only on that cached list. Selecting a leaf decrypts
 * that one record through Load and makes it the record that Copy and Save act on. Saving is passed
 * to an optional callback, whose returned text is shown in the status line.
 */
namespace ANNA;

public sealed class AnamnesisArchiveForm : Form
{
    private readonly AnamnesisArchive archive;
    /// <summary>
    /// Patient nodes have no Tag, and their child nodes carry an AnamnesisHeader as Tag.
    /// LoadSelected tells the two apart this way.
    /// </summary>
    private readonly TreeView patients = new() { Name = "archivePatients", Dock = DockStyle.Fill, HideSelection = false, BorderStyle = BorderStyle.None, FullRowSelect = true, ShowNodeToolTips = true, ItemHeight = 34 };
    private readonly SummaryView report = new() { Name = "archiveReport", Dock = DockStyle.Fill, BackColor = Color.White, Font = new("Segoe UI", 12F) };
    private readonly Label status = AnnaTheme.Label("Wählen Sie einen Patienten und eine Anamnese.", 11F);
    /// <summary>
    /// Filled once in the constructor and never reloaded, so records saved while the window is open
    /// don't appear here.
    /// </summary>
    private IReadOnlyList<AnamnesisHeader> items = [];
    /// <summary>
    /// Null until a leaf loads without error. Copy and Save do nothing useful while it is null.
    /// </summary>
    private AnamnesisRecord? selected;

    public AnamnesisArchiveForm(AnamnesisArchive archive, Func<AnamnesisRecord, Task<string>>? saveOutput = null)
    {
        this.archive = archive;
        Text = "ANNA · Anamnesearchiv"; Name = "anamnesisArchive"; ClientSize = new(1480, 1000);
        MinimumSize = new(1000, 720); StartPosition = FormStartPosition.CenterScreen;
        BackColor = AnnaTheme.Canvas; Font = new("Segoe UI", 11F);
        // The four rows hold the search box, the tree and report, the status line, and the
        // buttons, whose height is changed later for each row of buttons.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 4 };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 52)); root.RowStyles.Add(new(SizeType.Percent, 100));
        root.RowStyles.Add(new(SizeType.Absolute, 58)); root.RowStyles.Add(new(SizeType.Absolute, 70));
        var filter = new TextBox { Name = "archiveFilter", BorderStyle = BorderStyle.None, BackColor = Color.White, PlaceholderText = "Patientenname oder Geburtsdatum suchen", Dock = DockStyle.Top, Font = new("Segoe UI", 14F) };
        var content = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        content.ColumnStyles.Add(new(SizeType.Percent, 35)); content.ColumnStyles.Add(new(SizeType.Percent, 65));
        content.Controls.Add(patients, 0, 0); content.Controls.Add(report, 1, 0);
        var actions = AnnaTheme.Actions();
        actions.Controls.Add(AnnaTheme.Button("In Zwischenablage kopieren", () =>
        {
            if (selected is null) return;
            try { TabularSummary.Copy(selected.Report); status.Text = "In die Zwischenablage kopiert."; }
            catch (System.Runtime.InteropServices.ExternalException) { status.Text = "Zwischenablage belegt. Bitte erneut versuchen."; }
        }));
        actions.Controls.Add(AnnaTheme.Button("Schließen", Close));
        // The empty action is replaced by an async Click handler attached afterwards.
        var save = AnnaTheme.Button("Speichern", () => { }, true);
        save.Name = "archiveSave"; save.Click += async (_, _) =>
        {
            // The record is kept in a local, so a new selection during the await can't change
            // which record gets saved.
            var record = selected;
            if (record is null) { status.Text = "Bitte eine Anamnese auswählen."; return; }
            // Disabling the button stops a second save while the first is still running. It is
            // enabled again only if the window wasn't closed in the meantime.
            save.Enabled = false;
            try { status.Text = saveOutput is null ? "Die Anamnese ist im verschlüsselten Archiv gespeichert." : await saveOutput(record); }
            finally { if (!IsDisposed) save.Enabled = true; }
        };
        actions.Controls.Add(save);
        root.Controls.Add(filter, 0, 0); root.Controls.Add(content, 0, 1); root.Controls.Add(status, 0, 2); root.Controls.Add(actions, 0, 3);
        Controls.Add(root);
        // Estimates how many rows the buttons need at the current width. For example, at 600 px
        // with buttons 250, 150 and 250 px wide, the third goes to a second row, so the row
        // becomes 140 px high.
        actions.SizeChanged += (_, _) =>
        {
            var rows = 1; var lineWidth = 0;
            foreach (var button in actions.Controls.OfType<Button>())
            {
                var width = button.GetPreferredSize(Size.Empty).Width + button.Margin.Horizontal;
                if (lineWidth > 0 && lineWidth + width > actions.ClientSize.Width) { rows++; lineWidth = 0; }
                lineWidth += width;
            }
            root.RowStyles[3].Height = rows * 70;
        };
        patients.AfterSelect += (_, _) => LoadSelected();
        // A double-click on a patient node expands it, and on an anamnesis it loads that record.
        patients.NodeMouseDoubleClick += (_, e) => { patients.SelectedNode = e.Node; if (e.Node.Tag is AnamnesisHeader) LoadSelected(); else e.Node.Expand(); };
        filter.TextChanged += (_, _) => ShowList(filter.Text);
        try { items = archive.List(); ShowList(""); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        { status.Text = "Archiv kann nicht geöffnet werden. " + ex.Message; }
    }

    private void ShowList(string filter)
    {
        selected = null; report.Clear(); patients.BeginUpdate(); patients.Nodes.Clear();
        // Matches the trimmed text anywhere in "Name BirthDate", ignoring case, so a blank filter
        // shows everything. Groups keep the name order from List.
        foreach (var group in items.Where(i => (i.Patient.Name + " " + i.Patient.BirthDate).Contains(filter.Trim(), StringComparison.CurrentCultureIgnoreCase)).GroupBy(i => i.PatientKey))
        {
            // The patient node's label comes from the first header in its group.
            var p = group.First().Patient;
            var parent = patients.Nodes.Add($"{p.LastName}, {p.FirstName} · {p.BirthDate}");
            foreach (var item in group.OrderByDescending(i => i.StartedAt))
                parent.Nodes.Add(new TreeNode(item.StartedAt.ToString("dd.MM.yyyy HH:mm") + " · " + item.Kind + (item.Complete ? "" : " · Zwischenstand")) { Tag = item, ToolTipText = item.Kind + (item.Complete ? " · Abgeschlossen" : " · Zwischenstand") });
        }
        patients.EndUpdate();
        // The count is always the total number of archived anamneses, not how many the filter
        // shows.
        status.Text = $"{items.Count} verschlüsselte Anamnesen · Windows-Benutzerprofil" + (archive.UnreadableRecords > 0 ? $" · {archive.UnreadableRecords} Datei(en) konnten nicht gelesen werden." : "");
    }

    private void LoadSelected()
    {
        selected = null; report.Clear();
        if (patients.SelectedNode?.Tag is not AnamnesisHeader item)
        {
            // Selecting a patient node only expands it and shows how many anamneses it holds.
            if (patients.SelectedNode is { } node) { node.Expand(); status.Text = $"{node.Nodes.Count} gespeicherte Anamnesen zu diesem Patienten."; }
            return;
        }
        try
        {
            selected = archive.Load(item.Id);
            report.Text = selected.Report.ReplaceLineEndings(Environment.NewLine);
            status.Text = $"Gespeichert am {selected.UpdatedAt:dd.MM.yyyy HH:mm} · {selected.Patient.LastName}, {selected.Patient.FirstName}";
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or ArgumentException or InvalidDataException)
        { status.Text = "Diese Anamnese kann nicht gelesen werden. Die Datei bleibt erhalten."; }
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // Shrinks the window to fit small screens. For example, a working area of 1366×728 turns
        // 1480×1000 into 1366×728, and the minimum size into 1000×720.
        var area = Screen.FromControl(this).WorkingArea;
        MinimumSize = new Size(Math.Min(MinimumSize.Width, area.Width), Math.Min(MinimumSize.Height, area.Height));
        Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
    }
}
