/*
 * Shows a choice of anamnesis kinds as one full-width button each, below a heading. Clicking a
 * button stores its kind in Selection and closes the window with DialogResult.OK. If the window is
 * closed any other way, Selection stays null. On load, the window shrinks to fit the screen's
 * working area.
 */
namespace ANNA;

internal sealed class AnamnesisKindDialog : Form
{
    public AnamnesisKind? Selection { get; private set; }

    /// <summary>
    /// Any kind not matched explicitly falls through to the conversation caption.
    /// </summary>
    internal static string Title(AnamnesisKind kind) => kind switch
    {
        AnamnesisKind.NewPatientForm => "Neue Patienten – Fragebogen",
        AnamnesisKind.ComplaintForm => "Voranamnese – Fragebogen",
        _ => "Voranamnese – Gespräch"
    };

    public AnamnesisKindDialog()
    {
        Name = "anamnesisKindDialog";
        Text = "ANNA · Anamnese-Art auswählen";
        BackColor = AnnaTheme.Canvas;
        Font = new Font("Segoe UI", 12);
        ClientSize = new Size(790, 470);
        MinimumSize = new Size(620, 430);
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28), ColumnCount = 1, RowCount = 4 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 108));
        root.Controls.Add(AnnaTheme.Label("Welche Anamnese möchten Sie beginnen?", 18, true), 0, 0);
        foreach (var kind in Enum.GetValues<AnamnesisKind>())
        {
            // Row 0 holds the heading, so each kind sits one row lower; a kind with value 0 lands
            // in row 1.
            int row = (int)kind + 1;
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 33.3333F));
            // Each foreach iteration has its own kind variable, so every button's lambda records
            // its own kind rather than the last one.
            var button = AnnaTheme.Button(Title(kind), () => { Selection = kind; DialogResult = DialogResult.OK; Close(); }, kind == AnamnesisKind.Conversation);
            button.Name = "chooseAnamnesis" + kind;
            button.Dock = DockStyle.Fill;
            button.AutoSize = false;
            button.Font = new Font("Segoe UI", 15);
            button.Margin = new Padding(0, 0, 0, 14);
            root.Controls.Add(button, 0, row);
        }
        Controls.Add(root);
        AnnaBrand.ApplyIcon(this);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var work = Screen.FromControl(this).WorkingArea;
        // MinimumSize is lowered before Size is set, because a form cannot be sized below its
        // minimum. For a working area 400 pixels high, the minimum height becomes 400 and the
        // height drops from 470 to 400.
        MinimumSize = new Size(Math.Min(MinimumSize.Width, work.Width), Math.Min(MinimumSize.Height, work.Height));
        Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
    }
}
