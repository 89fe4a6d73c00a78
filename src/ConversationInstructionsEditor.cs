/*
 * A Windows Forms control that edits copies of the instructions: a list box on the left shows the
 * entries and three text boxes on the right edit the selected one. Typing writes straight into the
 * selected copy. The `loading` flag keeps the code's own text and selection changes from setting
 * off each other's handlers. Nothing is checked while typing: TrySnapshot runs
 * ConversationGuidance.Snapshot over all items and shows its error message in the status label.
 */
namespace ANNA;

internal sealed class ConversationInstructionsEditor : UserControl
{
    /// <summary>
    /// Set while LoadRule fills the boxes, since that raises TextChanged, and while CaptureDraft
    /// replaces the list item, since that can raise SelectedIndexChanged.
    /// </summary>
    private bool loading;
    private readonly ListBox list = new()
    {
        Name = "instructionList",
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        Font = new Font("Segoe UI", 12F),
        IntegralHeight = false,
        HorizontalScrollbar = true
    };
    /// <summary>
    /// MaxLength only limits typing. Snapshot checks the lengths again after trimming and after
    /// CompleteQuestions has processed the questions.
    /// </summary>
    private readonly TextBox name = Entry("instructionName", false, 200);
    private readonly TextBox concern = Entry("instructionConcern", true, 2000);
    private readonly TextBox questions = Entry("instructionQuestions", true, 10000);
    private readonly Label status = AnnaTheme.Label("Änderungen mit Speichern in der Konfiguration übernehmen.", 10F, false);

    public ConversationInstructionsEditor(IEnumerable<ConversationInstruction> source)
    {
        Name = "conversationInstructionsEditor";
        Dock = DockStyle.Fill;
        BackColor = AnnaTheme.Canvas;
        MinimumSize = new Size(680, 470);

        status.Name = "instructionValidation";
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Margin = Padding.Empty
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Four rows: the intro text, the list and fields, the buttons and the status line.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));

        layout.Controls.Add(AnnaTheme.Label("Passende Anliegen werden bevorzugt abgefragt. Die KI bleibt flexibel und überspringt bereits beantwortete oder unpassende Fragen. Folgefragen bitte zeilenweise eingeben.", 11F, false), 0, 0);
        var split = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1
        };
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68));
        split.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        split.Controls.Add(list, 0, 0);

        var fields = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 6,
            Padding = new Padding(14, 0, 0, 0)
        };
        fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Five fixed rows and a filling row hold three label and box pairs: Bezeichnung in row 0
        // (36) and its box in row 1 (42), Anliegen in rows 2 and 3 (84), and Folgefragen in row 4
        // with its box filling row 5.
        foreach (var height in new[] { 36, 42, 36, 84, 36 }) fields.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        fields.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        foreach (var item in new[] { ("Bezeichnung", name), ("Anliegen", concern), ("Folgefragen", questions) })
        {
            // Each pass adds two controls, so the control count gives the next free row: 0, 2 and
            // then 4.
            var row = fields.Controls.Count;
            var label = AnnaTheme.Label(item.Item1, 11F, true); label.Margin = Padding.Empty;
            fields.Controls.Add(label, 0, row);
            fields.Controls.Add(item.Item2, 0, row + 1);
        }
        split.Controls.Add(fields, 1, 0);
        layout.Controls.Add(split, 0, 1);

        var actions = AnnaTheme.Actions();
        var add = AnnaTheme.Button("Hinzufügen", AddRule, true); add.Name = "addInstruction";
        var remove = AnnaTheme.Button("Löschen", RemoveRule, false); remove.Name = "removeInstruction";
        actions.Controls.Add(add); actions.Controls.Add(remove);
        layout.Controls.Add(actions, 0, 2);
        layout.Controls.Add(status, 0, 3);
        Controls.Add(layout);

        // Copies every entry, so edits leave the caller's objects alone until the result of
        // TrySnapshot is saved.
        foreach (var rule in source ?? []) list.Items.Add(rule with { });
        // The handlers are attached after filling the list. Selecting index 0 then loads the first
        // entry; with an empty list, LoadRule clears and disables the boxes.
        list.SelectedIndexChanged += (_, _) => LoadRule();
        foreach (var box in new[] { name, concern, questions }) box.TextChanged += (_, _) => CaptureDraft();
        if (list.Items.Count > 0) list.SelectedIndex = 0; else LoadRule();
    }

    private static TextBox Entry(string id, bool multiline, int length) => new()
    {
        Name = id,
        Dock = DockStyle.Fill,
        Multiline = multiline,
        ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
        BorderStyle = BorderStyle.None,
        BackColor = Color.White,
        Font = new Font("Segoe UI", 12F),
        MaxLength = length,
        Margin = new Padding(0, 0, 0, 8)
    };

    private void LoadRule()
    {
        if (loading) return;
        loading = true;
        var rule = list.SelectedItem as ConversationInstruction;
        name.Text = rule?.Name ?? "";
        // Lines stored with "\n" are turned into the platform line ending so they show as separate
        // lines in the multiline boxes.
        concern.Text = (rule?.Concern ?? "").ReplaceLineEndings(Environment.NewLine);
        questions.Text = (rule?.FollowUpQuestions ?? "").ReplaceLineEndings(Environment.NewLine);
        name.Enabled = concern.Enabled = questions.Enabled = rule != null;
        loading = false;
    }

    private void CaptureDraft()
    {
        if (loading || list.SelectedItem is not ConversationInstruction rule) return;
        rule.Name = name.Text;
        rule.Concern = concern.Text;
        rule.FollowUpQuestions = questions.Text;
        loading = true;
        var selected = list.SelectedIndex;
        // Putting the same object back makes the list box redraw its ToString text. The selection
        // is restored while `loading` is set, so LoadRule does not reload the boxes under the
        // user's cursor.
        list.Items[selected] = rule;
        list.SelectedIndex = selected;
        loading = false;
    }

    private void AddRule()
    {
        // Matches the 100-entry limit in Snapshot.
        if (list.Items.Count >= 100) { status.Text = "Höchstens 100 KI-Anweisungen möglich."; return; }
        // The new entry is empty and shows as the placeholder. Snapshot rejects it until all three
        // fields are filled.
        list.Items.Add(new ConversationInstruction());
        list.SelectedIndex = list.Items.Count - 1;
        name.Focus();
    }

    private void RemoveRule()
    {
        var selected = list.SelectedIndex;
        if (selected < 0) return;
        list.Items.RemoveAt(selected);
        // Keeps the same position or moves to the new last item. Removing index 4 of 5 entries
        // selects index 3. Removing the only entry clears and disables the boxes.
        if (list.Items.Count > 0) list.SelectedIndex = Math.Min(selected, list.Items.Count - 1);
        else LoadRule();
    }

    /// <summary>
    /// Only ArgumentException from Snapshot is caught. In that case the result is an empty list,
    /// the status label shows the reason, and the method returns false.
    /// </summary>
    public bool TrySnapshot(out List<ConversationInstruction> rules)
    {
        try
        {
            rules = ConversationGuidance.Snapshot(list.Items.Cast<ConversationInstruction>());
            status.Text = "Änderungen mit Speichern in der Konfiguration übernehmen.";
            return true;
        }
        catch (ArgumentException exception)
        {
            rules = [];
            status.Text = exception.Message;
            return false;
        }
    }
}
