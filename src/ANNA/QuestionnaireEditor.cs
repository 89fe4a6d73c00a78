/*
 * A Windows Forms window for editing the two questionnaire templates held by a QuestionnaireStore,
 * with a question grid on the left and a form for the selected question on the right. LoadTemplate
 * reads a definition, RefreshList lays its questions into the grid, ShowQuestion copies the chosen
 * question into the form, CaptureQuestion writes form edits back into the in-memory definition and
 * SaveTemplate hands it to the store. Questions are chained through NextTrue/NextFalse, and
 * adding, deleting and drag-reordering rewire those links. The shared flag loading mutes event
 * handlers during programmatic updates, draftDirty marks form edits not yet applied, and dirty
 * marks definition changes not yet saved.
 */
using System.Globalization;
using System.Text.Json;

namespace ANNA;

/// <summary>Intuitive template editor: Frageliste links, Frageformular rechts.</summary>
public sealed class QuestionnaireEditor : Form
{
    /// <summary>
    /// The kind combo is filled in this order and indexed straight into this array, so the
    /// handler's index tests (0 = jn, 1 and 2 = choices, 5 = number) depend on this order.
    /// </summary>
    private static readonly (string Kind, string Label)[] Types =
    {
        ("jn",        "Ja / Nein"),
        ("node",      "Mehrfachauswahl"),
        ("auswahl",   "Einfachauswahl"),
        ("eingabe",   "Kurzer Text"),
        ("text",      "Langer Text"),
        ("zahl",      "Zahl mit Schieberegler")
    };

    private readonly QuestionnaireStore store;
    /// <summary>
    /// Replaced on load, on fallback and by drag reordering; otherwise the capture, add and delete
    /// operations mutate it in place.
    /// </summary>
    private FormQuestionnaireDefinition definition;
    private readonly ComboBox template = Choice();
    private readonly DataGridView list = new()
    {
        Name = "questionList", Dock = DockStyle.Fill, ReadOnly = true,
        AllowUserToAddRows = false, AllowUserToDeleteRows = false, MultiSelect = false,
        SelectionMode = DataGridViewSelectionMode.FullRowSelect, AutoGenerateColumns = false,
        RowHeadersVisible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None,
        AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells
    };
    private readonly TextBox text = Edit(multi: true), help = Edit(multi: true),
        category = Edit(), options = Edit(multi: true), unit = Edit();
    private readonly ComboBox kind = Choice(), nextYes = Choice(), nextNo = Choice();
    private readonly NumericUpDown minimum = Number(), maximum = Number(), initial = Number();
    private readonly Label feedback = AnnaTheme.Label("", 11);
    private TableLayoutPanel editor = null!;
    private FlowLayoutPanel buttons = null!;
    private TableLayoutPanel root = null!;
    /// <summary>
    /// loading suppresses handlers while the code sets controls itself; dirty means the definition
    /// differs from the store; draftDirty means the form differs from the selected question.
    /// </summary>
    private bool loading, dirty, draftDirty;
    /// <summary>
    /// Id of the question shown in the form; set by ShowQuestion and cleared after a delete until
    /// RefreshList selects a row again.
    /// </summary>
    private long? selected;
    private Point dragStart;
    private long? draggedQuestion;

    public QuestionnaireEditor(QuestionnaireStore? store = null)
    {
        this.store = store ?? new QuestionnaireStore();
        Text = "ANNA · Fragebögen bearbeiten";
        Font = new Font("Segoe UI", 11);
        BackColor = AnnaTheme.Canvas;
        text.Name = "questionTextEditor"; help.Name = "questionHelpEditor";
        category.Name = "questionCategoryEditor"; kind.Name = "questionTypeEditor"; options.Name = "questionOptionsEditor";
        ClientSize = new(2040, 1440);
        MinimumSize = new(1000, 700);
        StartPosition = FormStartPosition.CenterScreen;
        root = new() { Dock = DockStyle.Fill, Padding = new(20), RowCount = 4, ColumnCount = 1 };
        root.ColumnStyles.Add(new(SizeType.Percent, 100));
        foreach (var style in new[] { new RowStyle(SizeType.Absolute, 50), new RowStyle(SizeType.Percent, 100),
            new RowStyle(SizeType.Absolute, 48), new RowStyle(SizeType.Absolute, 70) }) root.RowStyles.Add(style);
        template.Name = "questionnaireTemplate";
        template.Items.AddRange(new object[] { "Neue Patienten – Fragebogen", "Voranamnese (Fragebogen)" });
        template.Dock = DockStyle.Fill;
        // With unsaved changes and a No answer, the selection is flipped back to the other entry,
        // which works because there are exactly two templates; loading keeps that flip from
        // re-entering this handler.
        template.SelectedIndexChanged += (_, _) =>
        {
            if (loading) return;
            if ((dirty || draftDirty) && MessageBox.Show(this, "Ungespeicherte Vorlagenänderungen verwerfen?", "ANNA",
                    MessageBoxButtons.YesNo) != DialogResult.Yes) { loading = true; template.SelectedIndex = template.SelectedIndex == 0 ? 1 : 0; loading = false; return; }
            LoadTemplate();
        };
        root.Controls.Add(template, 0, 0);

        var body = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        body.ColumnStyles.Add(new(SizeType.Percent, 43));
        body.ColumnStyles.Add(new(SizeType.Percent, 57));
        list.Columns.Add(new DataGridViewTextBoxColumn { Name = "questionText", HeaderText = "Frage", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            DefaultCellStyle = new() { WrapMode = DataGridViewTriState.True, Padding = new(6) } });
        list.Columns.Add(new DataGridViewTextBoxColumn { Name = "questionType", HeaderText = "Typ", Width = 180, DefaultCellStyle = new() { WrapMode = DataGridViewTriState.True } });
        list.SelectionChanged += (_, _) =>
        {
            if (loading || list.CurrentRow?.Tag is not FormQuestion q) return;
            // Prompts only when moving to a different question with unapplied edits. Cancel, or
            // Yes with failed validation, puts the cursor back on the previous row; No lets
            // ShowQuestion overwrite the form and clear draftDirty.
            if (draftDirty && q.Id != selected)
            {
                var result = MessageBox.Show(this, "Änderungen dieser Frage übernehmen?", "ANNA", MessageBoxButtons.YesNoCancel);
                if (result == DialogResult.Cancel || (result == DialogResult.Yes && !CaptureQuestion()))
                {
                    loading = true;
                    list.CurrentCell = list.Rows.Cast<DataGridViewRow>().First(r => ((FormQuestion)r.Tag!).Id == selected).Cells[0];
                    loading = false; return;
                }
            }
            ShowQuestion(q);
        };
        body.Controls.Add(list, 0, 0);
        list.AllowDrop = true;
        // Remembers the pressed question and position; pressing outside any row clears
        // draggedQuestion so MouseMove never starts a drag.
        list.MouseDown += (_, e) =>
        {
            var hit = list.HitTest(e.X, e.Y).RowIndex;
            draggedQuestion = hit >= 0 && list.Rows[hit].Tag is FormQuestion q ? q.Id : null;
            dragStart = e.Location;
        };
        list.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || draggedQuestion is null) return;
            // The drag begins only once the pointer leaves the system drag rectangle centred on
            // the press point, so plain clicks still just select; with a 4×4 size pressed at
            // (100,50) the box spans x 98–101 and y 48–51.
            var dragBox = new Rectangle(dragStart.X - SystemInformation.DragSize.Width / 2, dragStart.Y - SystemInformation.DragSize.Height / 2,
                SystemInformation.DragSize.Width, SystemInformation.DragSize.Height);
            if (dragBox.Contains(e.Location)) return;
            // Unapplied edits are captured first because the drop replaces the definition and
            // redisplays the list; if validation fails no drag starts.
            if (draftDirty && !CaptureQuestion()) return;
            list.DoDragDrop(new DataObject("ANNA.Question", draggedQuestion.Value.ToString(CultureInfo.InvariantCulture)), DragDropEffects.Move);
            draggedQuestion = null;
        };
        list.DragOver += (_, e) =>
        {
            // Besides setting the effect, scrolls one row per DragOver event while the pointer is
            // within 34 px of the top or bottom edge.
            e.Effect = e.Data?.GetDataPresent("ANNA.Question") == true ? DragDropEffects.Move : DragDropEffects.None;
            var point = list.PointToClient(new(e.X, e.Y));
            if (list.RowCount > 0 && point.Y < 34 && list.FirstDisplayedScrollingRowIndex > 0) list.FirstDisplayedScrollingRowIndex--;
            else if (list.RowCount > 0 && point.Y > list.Height - 34 && list.FirstDisplayedScrollingRowIndex < list.RowCount - 1) list.FirstDisplayedScrollingRowIndex++;
        };
        list.DragDrop += (_, e) =>
        {
            // Dropping below the last row gives hit −1, so MoveBefore receives a null target.
            if (e.Data?.GetData("ANNA.Question") is not string source || !long.TryParse(source, NumberStyles.Integer, CultureInfo.InvariantCulture, out var sourceId)) return;
            var point = list.PointToClient(new(e.X, e.Y));
            var hit = list.HitTest(point.X, point.Y).RowIndex;
            long? target = hit < 0 ? null : ((FormQuestion)list.Rows[hit].Tag!).Id;
            try
            {
                // definition is reassigned only when MoveBefore returns, so an
                // InvalidDataException leaves the previous order and only shows its message.
                definition = QuestionnaireOrdering.MoveBefore(definition, sourceId, target);
                dirty = true; RefreshList(sourceId);
                feedback.Text = "Reihenfolge geändert. Bedingte Fragen werden mit ihrer Ja/Nein-Vorfrage verschoben. Bitte Vorlage speichern.";
            }
            catch (InvalidDataException ex) { feedback.Text = ex.Message; }
        };

        // Built row by row through Row, each call adding a caption row and a control row; the
        // final percent row takes up leftover height.
        editor = new TableLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, ColumnCount = 1, Padding = new(20, 0, 8, 0) };
        editor.ColumnStyles.Add(new(SizeType.Percent, 100));
        editor.RowCount = 0;
        Row("Fragetext", text, 84); Row("Zusatzinformation (optional)", help, 68);
        Row("Kategorie", category); foreach (var (_, label) in Types) kind.Items.Add(label); Row("Fragetyp", kind);
        Row("Auswahlantworten – eine Antwort je Zeile", options, 120);
        var rangeRow = new TableLayoutPanel { ColumnCount = 3, RowCount = 2 };
        for (var i = 0; i < 3; i++) rangeRow.ColumnStyles.Add(new(SizeType.Percent, 33.333f));
        rangeRow.RowStyles.Add(new(SizeType.Absolute, 28)); rangeRow.RowStyles.Add(new(SizeType.Absolute, 42));
        var captions = new[] { "Minimum", "Maximum", "Vorgabewert" };
        var numbers = new[] { minimum, maximum, initial };
        for (var i = 0; i < 3; i++)
        {
            var caption = AnnaTheme.Label(captions[i], 10); caption.Margin = Padding.Empty;
            rangeRow.Controls.Add(caption, i, 0);
            numbers[i].Dock = DockStyle.Fill; rangeRow.Controls.Add(numbers[i], i, 1);
        }
        Row("Zahlenbereich", rangeRow, 80);
        Row("Einheit (z. B. kg, Minuten/Tag)", unit);
        Row("Nächste Frage bei Ja / nach Antwort", nextYes);
        Row("Nächste Frage bei Nein", nextNo);
        var apply = AnnaTheme.Button("Frage übernehmen", ApplyCurrent, primary: true);
        apply.Name = "applyQuestion";
        Row("Änderungen dieser Frage", apply, 68);
        editor.RowStyles.Add(new(SizeType.Percent, 100));
        editor.RowCount++;
        // nextYes stays enabled for every kind because it is the only follow-up for non-yes/no
        // questions; nextNo applies only to yes/no.
        kind.SelectedIndexChanged += (_, _) => { var custom = kind.SelectedIndex is 1 or 2;
            options.Enabled = custom; initial.Enabled = unit.Enabled = minimum.Enabled = maximum.Enabled = kind.SelectedIndex == 5; nextNo.Enabled = kind.SelectedIndex == 0; };
        body.Controls.Add(editor, 1, 0); root.Controls.Add(body, 0, 1);
        feedback.ForeColor = AnnaTheme.Accent; root.Controls.Add(feedback, 0, 2);
        buttons = AnnaTheme.Actions(); buttons.WrapContents = true;
        var addQuestion = AnnaTheme.Button("Frage hinzufügen", AddQuestion);
        addQuestion.Name = "addQuestion";
        buttons.Controls.Add(addQuestion);
        buttons.Controls.Add(AnnaTheme.Button("Frage löschen", DeleteQuestion));
        buttons.Controls.Add(AnnaTheme.Button("Als erste Frage", () =>
        {
            // Changes the start question directly, without capturing pending form edits.
            if (selected is not null) { definition.StartNodeId = selected.Value; dirty = true; feedback.Text = "Einstieg geändert. Bitte Vorlage speichern."; }
        }));
        var save = AnnaTheme.Button("Vorlage speichern", SaveTemplate, primary: true);
        save.Name = "saveTemplate";
        buttons.Controls.Add(save);
        buttons.Controls.Add(AnnaTheme.Button("Schließen", Close));
        root.Controls.Add(buttons, 0, 3); Controls.Add(root);
        buttons.SizeChanged += ActionLayout;
        foreach (var field in new[] { text, help, category, options, unit }) field.TextChanged += MarkDraftDirty;
        foreach (var field in new[] { kind, nextYes, nextNo }) field.SelectedIndexChanged += MarkDraftDirty;
        foreach (var field in new[] { minimum, maximum, initial }) field.ValueChanged += MarkDraftDirty;
        // The index is set under loading so the template handler is skipped, then the template is
        // loaded explicitly once.
        loading = true; template.SelectedIndex = 0; loading = false;
        LoadTemplate();
        FormClosing += (_, e) => { if ((dirty || draftDirty) && MessageBox.Show(this, "Ungespeicherte Vorlagenänderungen verwerfen?", "ANNA", MessageBoxButtons.YesNo) != DialogResult.Yes) e.Cancel = true; };
    }

    /// <summary>
    /// Shrinks the size and minimum size to the screen's working area; a 2040×1440 window on a
    /// 1920×1040 work area becomes 1920×1040, while 1000×700 stays the minimum.
    /// </summary>
    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        var work = Screen.FromControl(this).WorkingArea;
        MinimumSize = new(Math.Min(MinimumSize.Width, work.Width), Math.Min(MinimumSize.Height, work.Height));
        Size = new(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
    }

    private static TextBox Edit(bool multi = false) => new()
    { BorderStyle = BorderStyle.None, BackColor = Color.White, Multiline = multi, MaxLength = 6000,
      ScrollBars = multi ? ScrollBars.Vertical : ScrollBars.None };
    private static ComboBox Choice() => new() { DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
    /// <summary>
    /// All three numeric fields share a range of ±1,000,000 with one decimal place.
    /// </summary>
    private static NumericUpDown Number() => new() { BorderStyle = BorderStyle.None, Minimum = -1_000_000, Maximum = 1_000_000, DecimalPlaces = 1 };

    /// <summary>
    /// Index 1 selects the second template. On a read or parse error the shipped default is shown
    /// instead, and dirty is still cleared, so that fallback counts as unchanged.
    /// </summary>
    private void LoadTemplate()
    {
        try
        { definition = store.Load(template.SelectedIndex == 1); dirty = false; RefreshList();
            feedback.Text = "Frage wählen, bearbeiten und übernehmen. Vorlage speichern erhält die Änderungen auch nach Updates."; }
        catch (Exception ex) when (ex is IOException or JsonException)
        { definition = QuestionnaireStore.Default(template.SelectedIndex == 1); dirty = false; RefreshList();
            feedback.Text = ex.Message + " Angezeigt wird die mitgelieferte Vorlage."; }
    }

    /// <summary>
    /// Rows are rebuilt under loading so SelectionChanged ignores them, and ShowQuestion is then
    /// called explicitly for the chosen row. If ordering fails, the raw node order is shown. The
    /// row whose id equals focus is selected, otherwise the first row; with no rows the form keeps
    /// its old contents.
    /// </summary>
    private void RefreshList(long? focus = null)
    {
        loading = true; list.Rows.Clear();
        IReadOnlyList<FormQuestion> ordered;
        try { ordered = QuestionnaireOrdering.Ordered(definition); }
        catch (InvalidDataException ex) { ordered = definition.Nodes; feedback.Text = ex.Message + " Bitte die Folgefragen korrigieren."; }
        foreach (var node in ordered)
        {
            var row = list.Rows.Add(node.MainText, Types.First(t => t.Kind == node.Kind).Label);
            list.Rows[row].Tag = node;
        }
        if (list.Rows.Count > 0)
        {
            var row = list.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => ((FormQuestion)r.Tag!).Id == focus) ?? list.Rows[0];
            list.CurrentCell = row.Cells[0];
        }
        loading = false;
        if (list.CurrentRow?.Tag is FormQuestion q) ShowQuestion(q);
    }

    /// <summary>
    /// Fills the form under loading so MarkDraftDirty stays quiet, then clears draftDirty. Only
    /// fields of kind "check" appear as answer lines.
    /// </summary>
    private void ShowQuestion(FormQuestion q)
    {
        loading = true; selected = q.Id;
        text.Text = q.MainText; help.Text = q.HelpText; category.Text = q.Category;
        kind.SelectedIndex = Array.FindIndex(Types, t => t.Kind == q.Kind);
        options.Text = string.Join(Environment.NewLine, definition.FieldsFor(q.Id).Where(f => f.Kind == "check").Select(f => f.Label));
        minimum.Value = q.Minimum; maximum.Value = q.Maximum; initial.Value = q.DefaultValue;
        unit.Text = q.Unit;
        foreach (var combo in new[] { nextYes, nextNo })
        {
            // Each follow-up combo lists "Abschluss" with a null id, then every other question;
            // the question itself is left out. A terminal target selects entry 0; an id not in the
            // list gives index −1, which later fails CaptureQuestion's follow-up check.
            combo.Items.Clear(); combo.Items.Add(new Target(null, "Abschluss"));
            foreach (var node in definition.Nodes.Where(n => n.Id != q.Id)) combo.Items.Add(new Target(node.Id, node.MainText));
            var target = combo == nextYes ? q.NextTrue : q.NextFalse;
            combo.SelectedIndex = definition.IsTerminal(target) ? 0 :
                combo.Items.Cast<Target>().ToList().FindIndex(t => t.Id == target);
        }
        loading = false; draftDirty = false;
    }

    /// <summary>
    /// Returns false with a message when nothing is selected or input is invalid; otherwise writes
    /// the form into the selected question and its fields and sets dirty.
    /// </summary>
    private bool CaptureQuestion()
    {
        if (selected is null) return false;
        if (string.IsNullOrWhiteSpace(text.Text) || kind.SelectedIndex < 0)
        { feedback.Text = "Bitte Fragetext und Typ angeben."; return false; }
        var selectedKind = Types[kind.SelectedIndex].Kind;
        // Lines are trimmed, blanks dropped and duplicates removed case-insensitively keeping the
        // first spelling; "Ja", " ja " and "" yield just "Ja".
        var choices = options.Lines.Select(s => s.Trim()).Where(s => s.Length > 0).Distinct(StringComparer.CurrentCultureIgnoreCase).ToArray();
        if ((selectedKind is "node" or "auswahl") && choices.Length == 0)
        { feedback.Text = "Bitte mindestens eine Auswahlantwort eintragen."; return false; }
        if (nextYes.SelectedItem is not Target yes || nextNo.SelectedItem is not Target no)
        { feedback.Text = "Bitte gültige Folgefragen auswählen."; return false; }
        var q = definition.Nodes.Single(n => n.Id == selected);
        // The help text is appended to the question text after a newline, and only when it is not
        // blank.
        q.Text = text.Text.Trim() + (help.Text.Trim().Length == 0 ? "" : "\n" + help.Text.Trim());
        q.Category = category.Text.Trim(); q.Kind = selectedKind;
        // For every kind except yes/no, the no branch is set to the same target as the yes branch.
        q.NextTrue = yes.Id; q.NextFalse = selectedKind == "jn" ? no.Id : yes.Id;
        q.Minimum = minimum.Value; q.Maximum = maximum.Value; q.DefaultValue = initial.Value; q.Unit = unit.Text.Trim();
        // The old fields are kept before removal so check fields can be reused; for kinds other
        // than node and auswahl the question ends up with no fields.
        var existing = definition.FieldsFor(q.Id).ToList();
        definition.Fields.RemoveAll(f => f.NodeId == q.Id);
        if (selectedKind is "node" or "auswahl")
        {
            // The next id is one above the largest remaining or removed field id, but at least
            // 10000; ids 42 and 10003 give 10004, and no fields give 10000.
            var id = Math.Max(10_000, definition.Fields.Concat(existing).Select(f => f.Id).DefaultIfEmpty(0).Max() + 1);
            foreach (var label in choices)
            {
                // An answer whose label matches an old check field exactly, including case, keeps
                // that field and its id; other answers get new ids.
                var previous = existing.FirstOrDefault(f => f.Kind == "check" && f.Label == label);
                definition.Fields.Add(previous ?? new FormField { Id = id++, NodeId = q.Id, Kind = "check", Label = label });
            }
            // Multiple choice keeps its non-check fields; single choice drops them.
            if (selectedKind == "node") definition.Fields.AddRange(existing.Where(f => f.Kind != "check"));
        }
        dirty = true; draftDirty = false; return true;
    }

    private void ApplyCurrent()
    {
        if (!CaptureQuestion()) return;
        RefreshList(selected); feedback.Text = "Frage übernommen. Bitte noch die Vorlage speichern.";
    }

    /// <summary>
    /// Captures first, so an invalid form blocks saving. On a store error the message is shown and
    /// dirty stays set.
    /// </summary>
    private void SaveTemplate()
    {
        if (!CaptureQuestion()) return;
        try { store.Save(template.SelectedIndex == 1, definition); dirty = false; RefreshList(selected); feedback.Text = "Vorlage gespeichert. Sie gilt ab dem nächsten Fragebogen."; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { feedback.Text = ex.Message; }
    }

    /// <summary>
    /// The id is one above the highest question id, at least 10000; the node list is never empty
    /// because DeleteQuestion keeps one question.
    /// </summary>
    private void AddQuestion()
    {
        if (draftDirty && !CaptureQuestion()) return;
        var id = Math.Max(10_000, definition.Nodes.Select(n => n.Id).Max() + 1);
        var source = selected is null ? null : definition.Nodes.Single(n => n.Id == selected);
        var q = new FormQuestion { Id = id, Text = "Neue Frage", Kind = "text", Category = source?.Category ?? "Weitere Angaben", NextTrue = source?.NextTrue, NextFalse = source?.NextTrue };
        // The new question takes over the source's yes target on both branches and is spliced in
        // after it. The source's no link moves too only if it matched the yes link; with yes→7 and
        // no→9, the new question goes to 7/7 and the source to new/9.
        if (source is not null) { var previous = source.NextTrue; source.NextTrue = id; if (source.NextFalse == previous) source.NextFalse = id; }
        definition.Nodes.Add(q); dirty = true; RefreshList(id);
        feedback.Text = "Neue Frage hinter der gewählten Frage eingefügt. Bitte bearbeiten und speichern.";
    }

    /// <summary>
    /// Links pointing to the deleted question, on either branch, are redirected to its yes target,
    /// so its no target drops out of the chain. A start question is deleted only if that yes target
    /// is not terminal, and that check runs after the confirmation.
    /// </summary>
    private void DeleteQuestion()
    {
        if (selected is null || definition.Nodes.Count <= 1) { feedback.Text = "Mindestens eine Frage muss bleiben."; return; }
        var q = definition.Nodes.Single(n => n.Id == selected);
        if (MessageBox.Show(this, "Diese Frage löschen?", "ANNA", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        var replacement = q.NextTrue;
        if (definition.StartNodeId == q.Id && definition.IsTerminal(replacement))
        { feedback.Text = "Bitte zuerst eine andere erste Frage wählen."; return; }
        foreach (var other in definition.Nodes.Where(n => n.Id != q.Id))
        {
            if (other.NextTrue == q.Id) other.NextTrue = replacement;
            if (other.NextFalse == q.Id) other.NextFalse = replacement;
        }
        if (definition.StartNodeId == q.Id) definition.StartNodeId = replacement!.Value;
        definition.Nodes.Remove(q);
        definition.Fields.RemoveAll(f => f.NodeId == q.Id);
        // Clearing selected makes RefreshList fall back to the first row.
        dirty = true; selected = null; RefreshList();
        feedback.Text = "Frage entfernt; Folgefragen wurden verbunden. Bitte Vorlage speichern.";
    }

    /// <summary>
    /// Adds a 48 px caption row, then a row of the given height holding the control with a 12 px
    /// bottom margin.
    /// </summary>
    private void Row(string title, Control control, int height = 44)
    {
        var row = editor.RowCount++; editor.RowStyles.Add(new(SizeType.Absolute, 48));
        editor.Controls.Add(AnnaTheme.Label(title, 11, true), 0, row);
        row = editor.RowCount++; editor.RowStyles.Add(new(SizeType.Absolute, height));
        control.Dock = DockStyle.Fill;
        control.Margin = new Padding(0, 0, 0, 12);
        editor.Controls.Add(control, 0, row);
    }

    /// <summary>
    /// Counts only user edits, because the code's own control updates run under loading.
    /// </summary>
    private void MarkDraftDirty(object? _, EventArgs __) { if (!loading) draftDirty = true; }

    /// <summary>
    /// Imitates the panel's wrapping to count button rows and gives the action row 74 px per row;
    /// widths 200, 200 and 200 in a 450 px panel make two rows.
    /// </summary>
    private void ActionLayout(object? sender, EventArgs e)
    {
        var rows = 1;
        var width = 0;
        foreach (Control button in buttons.Controls)
        {
            var buttonWidth = button.GetPreferredSize(Size.Empty).Width + button.Margin.Horizontal;
            if (width > 0 && width + buttonWidth > buttons.ClientSize.Width) { rows++; width = 0; }
            width += buttonWidth;
        }
        root.RowStyles[3].Height = rows * 74;
    }

    /// <summary>
    /// Combo item for a follow-up choice: the combo shows Label through ToString, and a null Id
    /// stands for the end entry.
    /// </summary>
    private sealed record Target(long? Id, string Label)
    {
        public override string ToString() => Label;
    }
}
