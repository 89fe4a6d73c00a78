/*
 * Runs a step-by-step patient questionnaire inside one control. The flow is a welcome page, then
 * one page per question of a FormQuestionnaireSession, then (outside complaints-only mode) a
 * closing page on practice preferences and a privacy and consent page, and finally a read-only
 * report. Every page starts with ResetPage, which disposes the previous page's controls and clears
 * the per-page fields, and each Render method then adds answer controls and navigation buttons and
 * ends in Changed. Buttons read the controls back into a FormAnswer, submit it to the session and
 * re-render. The flags showingReport, closingPage and privacyPage record which page is shown, so
 * Back knows where to return. The host supplies the patient, privacy text and archive saving
 * through delegate properties and listens to StateChanged.
 */
namespace ANNA;

using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;

/// <summary>
/// Answer-control fields point only at the page now shown, because ResetPage replaces or clears
/// them on every page change.
/// </summary>
public sealed class NewPatientQuestionnaire : UserControl
{
    /// <summary>
    /// category is the heading above the question, validation shows error messages and status shows
    /// the progress line; FitContent recomputes the layout rows from the text of each label.
    /// </summary>
    private readonly Label category, question, questionHelp, validation, status;
    private readonly Panel body;
    /// <summary>
    /// Row 0 holds the scrolling answer area and row 1 the "Sonstiges" box, which RenderCurrent
    /// opens to 90 px only for questions that ask for complaints.
    /// </summary>
    private readonly TableLayoutPanel answerSections;
    private readonly Panel otherArea;
    private readonly TableLayoutPanel layout;
    /// <summary>
    /// Replaced by ResetPage on every page; FitContent returns early while it is still null.
    /// </summary>
    private FlowLayoutPanel content = null!;
    private readonly FlowLayoutPanel navigation;
    /// <summary>
    /// Checkboxes of a "node" question keyed by field id; Next turns the checked keys into the
    /// selected field list.
    /// </summary>
    private readonly Dictionary<long, CheckBox> checks = [];
    /// <summary>
    /// Free-text fields of a "node" question keyed by field id, read by Next and by
    /// PrimaryDraftText.
    /// </summary>
    private readonly Dictionary<long, TextBox> values = [];
    /// <summary>
    /// The three radios Auswahl, Nichts davon and Weiß ich nicht of a "node" question, keyed by the
    /// answer state each stands for.
    /// </summary>
    private readonly Dictionary<FormAnswerState, RadioButton> dispositions = [];
    /// <summary>
    /// Yes/no and medication-plan radios exist only on "jn" pages and are set to null by ResetPage,
    /// so readers use null-conditional checks; the service and internet radios are set by
    /// RenderClosing and read by SavePreferences.
    /// </summary>
    private RadioButton yes = null!, no = null!, unknown = null!, medicationPlan = null!,
        insured = null!, additional = null!, internetYes = null!, internetNo = null!;
    private TextBox input = null!;
    private TextBox? otherComplaints;
    private NumericUpDown number = null!;
    private TableLayoutPanel? selectionGrid;
    /// <summary>
    /// Starts as the default definition for the mode and is replaced by the stored one when Start
    /// loads it.
    /// </summary>
    private FormQuestionnaireDefinition definition;
    private bool complaintsOnly;
    private bool privacyPage;
    /// <summary>
    /// Set while RequestStartAsync awaits BeforeStartAsync, so a second click cannot start twice.
    /// </summary>
    private bool startPending;
    /// <summary>
    /// Deep copy taken in Start; RenderPrivacy and CompletePrivacy read their text and document
    /// from it.
    /// </summary>
    private PracticePrivacy privacySnapshot = null!;
    /// <summary>
    /// One checkbox per PracticePrivacy.Choices entry, in the same order as the boolean array
    /// passed to PrivacyConsent.
    /// </summary>
    private CheckBox[] consentChoices = [];
    private TextBox signer = null!;
    /// <summary>
    /// Set by any change event on an answer control. It is cleared by ResetPage and again at the
    /// end of RenderCurrent, so restoring stored answers while building a page never counts as a
    /// draft.
    /// </summary>
    private bool draftEdited;

    /// <summary>
    /// When set, it is awaited before Start; a false result cancels the start.
    /// </summary>
    public Func<Task<bool>>? BeforeStartAsync { get; set; }
    public Func<PracticePrivacy> PrivacyProvider { get; set; } = () => new();
    public Func<FormPatient?> PatientProvider { get; set; } = () => null;
    public Func<bool> IncludeUnremarkableProvider { get; set; } = () => false;
    /// <summary>
    /// Returning false cancels a new start or leaving the first question; a null delegate never
    /// cancels.
    /// </summary>
    public Func<bool>? BeforeDiscard { get; set; }
    public Action? LockRequested { get; set; }
    /// <summary>
    /// Returns whether the record was archived; SaveOutput receives a record only after this
    /// succeeded.
    /// </summary>
    public Func<AnamnesisRecord, bool>? SaveToArchive { get; set; }
    public Action<AnamnesisRecord>? SaveOutput { get; set; }

    public event EventHandler? StateChanged;

    bool patientMode;
    /// <summary>
    /// Applies the flag at once to the buttons on screen; buttons made later pick it up through
    /// Changed.
    /// </summary>
    public void SetPatientMode(bool value)
    {
        patientMode = value;
        ApplyPatientMode();
    }

    /// <summary>Hides copying, saving and locking while the patient fills in the questionnaire.</summary>
    private void ApplyPatientMode()
    {
        // Buttons with other names, such as Zurück and Weiter, keep their visibility.
        foreach (var button in navigation.Controls.OfType<Button>())
            if (button.Name == "copyQuestionnaire" || button.Name == "exportQuestionnaire") button.Visible = !patientMode;
            else if (button.Name == "lockQuestionnaire") button.Visible = !patientMode;
    }

    /// <summary>
    /// Null while the welcome page is shown; Start and the preview methods create it.
    /// </summary>
    FormQuestionnaireSession? session;
    /// <summary>
    /// closingAnswered records that the closing page was left through "Zum Datenschutz", so
    /// RenderCurrent goes to the report instead of showing the closing page again.
    /// </summary>
    bool intro, showingReport, closingPage;
    bool closingAnswered;

    public NewPatientQuestionnaire()
    {
        Name = "newPatientQuestionnaire";
        Dock = DockStyle.Fill;
        BackColor = AnnaTheme.Canvas;
        // Row 0 holds category and question, row 1 help, row 2 validation, row 3 the answer area
        // that takes the remaining height, row 4 status and row 5 navigation.
        layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), BackColor = AnnaTheme.Canvas };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // 76 px is the 24 px category row plus the 52 px question row; FitContent replaces it with
        // the measured height.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 76));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var head = new TableLayoutPanel { ColumnCount = 1, RowCount = 2, Dock = DockStyle.Fill, Margin = Padding.Empty };
        head.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
        head.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        category = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 12), ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft, Margin = Padding.Empty };
        head.Controls.Add(category, 0, 0);
        question = new Label { Name = "formQuestion", Dock = DockStyle.Fill, Font = new Font("Segoe UI", 22, FontStyle.Bold), AutoSize = false, AutoEllipsis = false, TextAlign = ContentAlignment.TopLeft, Margin = Padding.Empty };
        head.Controls.Add(question, 0, 1);
        layout.Controls.Add(head, 0, 0);
        questionHelp = new Label { Name = "formQuestionHelp", Dock = DockStyle.Fill, AutoSize = false, Font = new Font("Segoe UI", 13), ForeColor = Color.DimGray, TextAlign = ContentAlignment.TopLeft, Margin = new Padding(0, 6, 0, 6) };
        layout.Controls.Add(questionHelp, 0, 1);
        validation = new Label { Dock = DockStyle.Top, Font = new Font("Segoe UI", 13), ForeColor = AnnaTheme.Warning, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 6, 0, 6) };
        layout.Controls.Add(validation, 0, 2);

        body = new Panel { Name = "formAnswerArea", Dock = DockStyle.Fill, AutoScroll = true, BackColor = AnnaTheme.Canvas };
        body.Resize += BodyResized;
        body.SizeChanged += BodySizeChanged;
        otherArea = new Panel { Name = "formOtherArea", Dock = DockStyle.Fill, BackColor = AnnaTheme.Canvas, Margin = Padding.Empty };
        answerSections = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = AnnaTheme.Canvas, Margin = Padding.Empty };
        answerSections.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        answerSections.RowStyles.Add(new RowStyle(SizeType.Absolute, 0)); // hidden on questions that do not request complaints
        answerSections.Controls.Add(body, 0, 0);
        answerSections.Controls.Add(otherArea, 0, 1);
        layout.Controls.Add(answerSections, 0, 3);
        status = new Label { Dock = DockStyle.Top, Font = new Font("Segoe UI", 13), ForeColor = Color.DimGray, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 4, 0, 4) };
        layout.Controls.Add(status, 0, 4);
        navigation = new FlowLayoutPanel { Name = "formNavigation", Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, AutoScroll = false, Padding = Padding.Empty, Margin = Padding.Empty, BackColor = AnnaTheme.Canvas };
        // Navigation height depends on how many button rows fit the width, so a resize refits the
        // page.
        navigation.Resize += (_, _) => FitContent();
        layout.Controls.Add(navigation, 0, 5);

        Controls.Add(layout);
        // The default definition serves the welcome page until Start loads the stored one.
        definition = QuestionnaireStore.Default(false);
        RenderWelcome();
    }

    public FormQuestionnaireSession? Session => session;
    public bool HasStarted => session != null;
    public bool ComplaintsOnly => complaintsOnly;
    public bool HasData => HasAnswers;
    /// <summary>
    /// Counts as complete only while the report page is shown, not as soon as all questions are
    /// answered.
    /// </summary>
    public bool IsComplete => session?.IsComplete == true && showingReport && !intro;
    /// <summary>
    /// Counts both submitted answers and an unsubmitted draft on the current page.
    /// </summary>
    public bool HasAnswers => session != null && (session.Answers.Count > 0 || DraftText().Length > 0);

    /// <summary>Includes an answer that was not yet submitted, so an unfinished page is kept in the archive.</summary>
    public AnamnesisRecord? ArchiveRecord()
    {
        // Null when no questionnaire is running or nothing has been entered yet.
        if (session == null || !HasAnswers) return null;
        var draft = DraftText();
        var saved = AnamnesisRecord.FromForm(session);
        // Without a draft the session record is returned unchanged. Otherwise it is marked
        // incomplete and unconfirmed, the report gets the current question and draft appended, and
        // StateJson wraps the original state string together with the current question id and the
        // draft.
        return draft.Length == 0 ? saved
            : saved with
            {
                Complete = false,
                Confirmed = false,
                Report = saved.Report + "\r\n\r\nNoch nicht abgeschlossene Antwort:\r\n" + session.Current?.MainText + "\r\n" + draft,
                StateJson = JsonSerializer.Serialize(new { saved.StateJson, QuestionId = session.Current?.Id, Draft = draft }),
            };
    }

    /// <summary>
    /// Joins the main draft with the Sonstiges text. Example: main "Ja" and other "Kopfschmerz"
    /// gives "Ja; Sonstiges: Kopfschmerz", while an empty main gives "Sonstiges: Kopfschmerz".
    /// </summary>
    private string DraftText()
    {
        var main = PrimaryDraftText();
        var other = otherComplaints?.Text.Trim() ?? "";
        return draftEdited && other.Length > 0 ? (main.Length > 0 ? main + "; " : "") + "Sonstiges: " + other : main;
    }

    private string PrimaryDraftText()
    {
        // Nothing counts as a draft until a control changed after the page was built, or when the
        // session has no current question.
        if (!draftEdited || session?.Current is not { } question) return "";
        // The medication plan takes priority over Ja, Nein and Weiß ich nicht, in the same order
        // Next uses.
        if (question.Kind == "jn")
            return medicationPlan?.Checked == true ? "Medikamentenplan vorhanden"
                : yes?.Checked == true ? "Ja"
                : no?.Checked == true ? "Nein"
                : unknown?.Checked == true ? "Weiß ich nicht"
                : "";
        // Choice questions report the label of the checked radio.
        if (question.Kind == "auswahl")
            return content?.Controls.OfType<RadioButton>().FirstOrDefault(c => c.Checked)?.Text ?? "";
        // For "node" questions the disposition radios win; otherwise the checked labels come
        // first, then "label: value" for each filled field, all joined by "; ". Measurements use
        // de-DE with at most one decimal plus the unit, so 175.5 gives "175,5". Other kinds return
        // the trimmed text.
        return question.Kind == "node"
            ? dispositions.GetValueOrDefault(FormAnswerState.NoneApply)?.Checked == true ? "Nichts davon"
            : dispositions.GetValueOrDefault(FormAnswerState.Unknown)?.Checked == true ? "Weiß ich nicht"
            : string.Join("; ", checks.Values.Where(c => c.Checked).Select(c => c.Text)
                .Concat(values.Values.Where(v => v.Text.Trim().Length > 0).Select(v => v.AccessibleName + ": " + v.Text.Trim())))
            : number != null ? number.Value.ToString("0.#", CultureInfo.GetCultureInfo("de-DE")) + " " + question.Unit
            : input?.Text.Trim() ?? "";
    }

    private void DraftChanged()
    {
        // Notifies the host so it can re-read HasAnswers and HasData.
        draftEdited = true;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Measures the height of text wrapped at the given width.</summary>
    private static int TextHeight(string text, Font font, int width)
        => TextRenderer.MeasureText(
            text,
            font,
            new Size(Math.Max(30, width), int.MaxValue),
            TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;

    /// <summary>
    /// Guards against re-entry, because resizing controls inside FitContent raises Resize on body
    /// and navigation, which call FitContent again.
    /// </summary>
    private bool fitting;
    private void FitContent()
    {
        // Does nothing before the first page exists or while the control is narrower than 120 px.
        if (fitting || content == null || Width < 120) return;
        fitting = true;
        try
        {
            // The question font is 18 pt below 600 px height and 22 pt otherwise. It is replaced
            // only when it differs by more than 0.1, its bounds are kept, and the old font is
            // disposed after the swap.
            var fontSize = Height < 600 ? 18f : 22f;
            if (Math.Abs(question.Font.Size - fontSize) > .1)
            {
                var bounds = question.Bounds;
                var old = question.Font;
                question.Font = new Font("Segoe UI", fontSize, FontStyle.Bold);
                question.Bounds = bounds;
                old.Dispose();
            }
            // Content fills the body minus a vertical scroll bar and 6 px, with a floor of 220.
            // Example: 800 px body and a 17 px scroll bar give 777.
            var width = Math.Max(220, body.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 6);
            content.Width = width;
            foreach (Control child in content.Controls)
            {
                // Each child fills the width minus its margins. Labels get their wrapped height
                // plus 10, and options are measured 70 px narrower to leave room for the glyph,
                // plus 24 with a floor of 62.
                child.Width = Math.Max(180, width - child.Margin.Horizontal);
                if (child is Label label) child.Height = Math.Max(30, TextHeight(label.Text, label.Font, child.Width - 8) + 10);
                if (child is FormRadioButton radio) child.Height = Math.Max(62, TextHeight(radio.Text, radio.Font, child.Width - 70) + 24);
                if (child is FormCheckBox option) child.Height = Math.Max(62, TextHeight(option.Text, option.Font, child.Width - 70) + 24);
                // Each option cell is measured at its columns' percentage share of the table width
                // minus 70, and the tallest plus 24 is multiplied by the row count. Example: in a
                // 1000 px yes/no table, "Weiß ich nicht" is measured at 440 − 70 = 370 px. This
                // replaces the heights set when the table was built.
                if (child.Name == "formSelectionOptions" || child.Name == "formYesNoOptions")
                    if (child is TableLayoutPanel options) options.Height = Math.Max(
                        options.Name == "formSelectionOptions" ? 58 : 66,
                        options.Controls.Cast<Control>().Max(c => TextHeight(c.Text, c.Font,
                            Math.Max(30, (int)(options.Width * options.ColumnStyles.Cast<ColumnStyle>().Skip(options.GetColumn(c)).Take(options.GetColumnSpan(c)).Sum(s => s.Width) / 100f - 70)))+ 24)
                        * Math.Max(1, options.RowCount));
            }
            // Each grid row becomes as tall as its tallest checkbox, measured at half the grid
            // width minus 80, plus 30 with a floor of 62. The grid height is the sum, so rows of
            // 62, 90 and 62 give 214.
            if (selectionGrid != null)
            {
                var total = 0;
                var columnWidth = Math.Max(80, selectionGrid.Width / 2 - 80);
                for (var row = 0; row < selectionGrid.RowCount; row++)
                {
                    var height = 62;
                    foreach (var option in selectionGrid.Controls.Cast<Control>().Where(c => selectionGrid.GetRow(c) == row))
                        height = Math.Max(height, TextHeight(option.Text, option.Font, columnWidth) + 30);
                    selectionGrid.RowStyles[row].Height = height;
                    total += height;
                }
                selectionGrid.Height = total;
            }
            // Row 0 becomes the 24 px category line plus the wrapped question height.
            var questionWidth = Math.Max(100, layout.ClientSize.Width - layout.Padding.Horizontal - 12);
            var questionHeight = TextHeight(question.Text, question.Font, questionWidth) + 8;
            var helpHeight = questionHelp.Text.Length == 0 ? 0 : TextHeight(questionHelp.Text, questionHelp.Font, questionWidth) + 6;
            layout.RowStyles[0].Height = 24 + questionHeight;
            var questionPanel = (TableLayoutPanel)question.Parent!;
            // Absolute rows give the question label exactly its measured height.
            questionPanel.RowStyles[0].SizeType = questionPanel.RowStyles[1].SizeType = SizeType.Absolute;
            questionPanel.RowStyles[1].Height = questionHeight;
            questionHelp.Visible = helpHeight > 0;
            // An empty validation message shrinks its row to 8 px; the status row keeps at least
            // 30 px.
            layout.RowStyles[2].Height = validation.Text.Length == 0 ? 8 : TextHeight(validation.Text, validation.Font, questionWidth) + 10;
            layout.RowStyles[4].Height = Math.Max(30, TextHeight(status.Text, status.Font, questionWidth) + 8);
            // Reserves 64 px per row of visible buttons plus 12, wrapping when the next button
            // would exceed the width. Example: three 300 px buttons in 700 px give 300, 600, then
            // 900 > 700, so 2 rows and 140 px.
            var rows = 1;
            var rowWidth = 0;
            var availableWidth = Math.Max(180, layout.ClientSize.Width - layout.Padding.Horizontal);
            foreach (var button in navigation.Controls.OfType<Button>().Where(button => button.Visible))
            {
                var buttonWidth = button.GetPreferredSize(Size.Empty).Width + button.Margin.Horizontal;
                if (rowWidth > 0 && (rowWidth + buttonWidth) > availableWidth) { rows++; rowWidth = 0; }
                rowWidth += buttonWidth;
            }
            layout.RowStyles[5].Height = rows * 64 + 12;
            // The report view fills the visible answer area minus 18 px, with at least 120.
            foreach (var summary in content.Controls.OfType<SummaryView>().Where(t => t.Name == "formReport"))
                summary.Height = Math.Max(120, body.ClientSize.Height - 18);
        }
        finally { fitting = false; }
    }

    /// <summary>
    /// Every page starts here. Old controls of all three areas are disposed, the Sonstiges row
    /// collapses, a new content panel is scrolled to the top, and all per-page fields, draftEdited
    /// and the validation and status texts are cleared. Callers then add controls and call Changed.
    /// </summary>
    private void ResetPage(string heading, string text, string help = "")
    {
        SuspendLayout();
        body.SuspendLayout();
        // Copied to an array first, because disposing a control removes it from the collection
        // being enumerated.
        foreach (var old in body.Controls.Cast<Control>().ToArray()) old.Dispose();
        foreach (var old in otherArea.Controls.Cast<Control>().ToArray()) old.Dispose();
        answerSections.RowStyles[1].Height = 0;
        foreach (var old in navigation.Controls.Cast<Control>().ToArray()) old.Dispose();
        content = new FlowLayoutPanel { Name = "formContent", Location = Point.Empty, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty, Padding = new Padding(0, 0, 0, 12) };
        body.Controls.Add(content);
        body.AutoScrollPosition = Point.Empty;
        checks.Clear();
        values.Clear();
        dispositions.Clear();
        yes = no = unknown = null!;
        medicationPlan = null!;
        input = null!;
        otherComplaints = null;
        number = null!;
        selectionGrid = null;
        draftEdited = false;
        category.Text = heading;
        question.Text = text;
        questionHelp.Text = help;
        validation.Text = "";
        status.Text = "";
        body.ResumeLayout();
        ResumeLayout();
    }

    private void Error(string message)
    {
        // The validation row height depends on this text, so the page is refit right after.
        validation.Text = message;
        FitContent();
    }

    private Label AddText(string text, float points = 13, bool bold = false)
    {
        var lab = AnnaTheme.Label(text, points, bold);
        lab.Dock = DockStyle.None;
        lab.Margin = new Padding(0, 0, 0, 14);
        // 60 px is only a starting height; FitContent replaces it with the wrapped text height.
        lab.Height = 60;
        content.Controls.Add(lab);
        return lab;
    }

    /// <summary>
    /// Adds an optional bold caption above a text box. The box's accessible name is the caption, or
    /// the question when there is none, and PrimaryDraftText uses it as the "label:" prefix for
    /// field values.
    /// </summary>
    private TextBox AddInput(string label, string name, string value = "", bool multiline = false)
    {
        if (label.Length > 0) AddText(label, 12, true);
        var box = new TextBox
        {
            Name = name,
            Text = value,
            Font = new Font("Segoe UI", 15),
            Multiline = multiline,
            Height = multiline ? 150 : 42,
            BorderStyle = BorderStyle.None,
            BackColor = AnnaTheme.Canvas,
            Margin = new Padding(0, 0, 0, 18),
            MaxLength = 6000,
            ScrollBars = multiline ? ScrollBars.Vertical : ScrollBars.None,
            AccessibleName = label.Length > 0 ? label : question.Text
        };
        box.TextChanged += (_, _) => DraftChanged();
        content.Controls.Add(box);
        return box;
    }

    /// <summary>
    /// Buttons flow in the order added, and FitContent estimates their wrap rows in that same
    /// order.
    /// </summary>
    private Button AddButton(string text, string name, Action action, bool primary = false)
    {
        var btn = AnnaTheme.Button(text, action, primary);
        btn.Name = name;
        btn.Font = new Font("Segoe UI", 11);
        btn.MinimumSize = new Size(115, 52);
        btn.Padding = new Padding(9, 8, 9, 8);
        btn.Margin = new Padding(0, 0, 8, 8);
        navigation.Controls.Add(btn);
        return btn;
    }

    private void Changed()
    {
        // Newly created buttons take over the patient-mode visibility.
        ApplyPatientMode();
        // Runs after each page is built so heights match the new controls before the host is
        // notified.
        FitContent();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }
    public void ConfigureMode(bool complaints)
    {
        // Changing mode drops the running session without calling BeforeDiscard or archiving, then
        // shows the welcome page for the new mode.
        if (complaintsOnly == complaints) return;
        complaintsOnly = complaints;
        definition = QuestionnaireStore.Default(complaints);
        session = null;
        intro = showingReport = closingPage = privacyPage = false;
        RenderWelcome();
    }

    public async Task RequestStartAsync()
    {
        // Ignored while a start is pending, and in patient mode once a questionnaire exists, so
        // the patient cannot restart it.
        if (startPending || (patientMode && HasStarted)) return;
        startPending = true;
        try
        {
            if (BeforeStartAsync == null || await BeforeStartAsync()) Start();
        }
        finally
        {
            // Runs even when BeforeStartAsync throws, so later starts are not blocked.
            startPending = false;
        }
    }

    /// <summary>
    /// Checks run in order: a patient exists, the patient validates, BeforeDiscard, confirmation
    /// when answers exist, then the stored definition loads. Each failure returns before the
    /// session is replaced, so the current questionnaire stays.
    /// </summary>
    public void Start()
    {
        var patient = PatientProvider();
        if (patient == null)
        {
            Error("Bitte zuerst über Neuer Patient die Patientendaten erfassen.");
            return;
        }
        try
        {
            patient.Validate();
        }
        catch (ArgumentException ex)
        {
            Error(ex.Message);
            return;
        }
        if (BeforeDiscard?.Invoke() == false) return;
        if (session != null && HasAnswers && MessageBox.Show(this, "Einen neuen Fragebogen für diesen Patienten beginnen? Der bisherige Stand bleibt im verschlüsselten Archiv erhalten.", "ANNA", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        try
        {
            // If loading throws one of the caught exceptions, definition keeps its previous value.
            definition = new QuestionnaireStore().Load(complaintsOnly);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Error("Die gespeicherte Vorlage kann nicht geöffnet werden. Bitte in den Einstellungen prüfen. " + ex.Message);
            return;
        }
        // A fresh snapshot prevents current settings from changing any saved or exported record after completion.
        privacySnapshot = JsonSerializer.Deserialize<PracticePrivacy>(JsonSerializer.Serialize(PrivacyProvider()))!;
        // IncludeUnremarkableFindings is read once here; RefreshOutputOptions updates it later.
        session = new FormQuestionnaireSession(definition, complaintsOnly)
        {
            Patient = patient,
            IncludeUnremarkableFindings = IncludeUnremarkableProvider()
        };
        // Clearing all page flags makes RenderCurrent start at the session's first question.
        intro = showingReport = closingPage = closingAnswered = privacyPage = false;
        RenderCurrent();
    }

    /// <summary>Clears the current questionnaire while keeping the control in its welcome state between patients.</summary>
    public void ResetForPatient()
    {
        // Drops the session without calling BeforeDiscard and without archiving.
        session = null;
        intro = showingReport = closingPage = closingAnswered = privacyPage = false;
        RenderWelcome();
    }

    private void RenderWelcome()
    {
        // The heading and welcome text depend on complaints-only mode.
        ResetPage(complaintsOnly ? "Voranamnese (Fragebogen)" : "Anamnese für neue Patienten", "Herzlich willkommen in unserer Praxis.", "");
        AddText(complaintsOnly
            ? "Bitte beschreiben Sie Ihre aktuellen Beschwerden. Fragen zu Stammdaten, Gewicht, Medikamenten und Allergien werden hier nicht gestellt. Bei Bedarf hilft Ihnen das Praxis-Team."
            : "Liebe Patientin, lieber Patient,\n\nwir freuen uns über Ihr Interesse an unserer Praxis. Wir möchten Ihnen und Ihrer Gesundheit unsere ganze Aufmerksamkeit und unsere gesamte Kompetenz widmen. Um Ihnen bei Ihrem aktuellen Anliegen besser helfen zu können, benötigen wir einige Informationen von Ihnen.\nBitte füllen Sie diesen Bogen in aller Ruhe aus und besprechen Sie ihn – falls erforderlich – mit Ihrem Partner, Ihren Eltern o.a. Sollte Ihnen eine Frage unverständlich erscheinen, lassen Sie diese zunächst offen. Später kann Ihnen eine unserer Mitarbeiterinnen gerne bei der Beantwortung behilflich sein. Ihre Antworten werden streng vertraulich und nur im Rahmen Ihrer Behandlung sowie nach den am Ende erläuterten Datenschutzregeln verarbeitet.");
        status.Text = "Patientendaten stehen oben · Antworten werden lokal verschlüsselt gespeichert.";
        // The returned task is discarded; startPending still blocks repeated clicks while it runs.
        AddButton("Fragebogen beginnen", "beginQuestionnaire", () => _ = RequestStartAsync(), true);
        // The red lock button is hidden in patient mode once Changed applies it.
        AddButton("Sperren", "lockQuestionnaire", () => LockRequested?.Invoke(), true).BackColor = Color.Firebrick;
        Changed();
    }

    /// <summary>
    /// Called after every submit and every Back that lands on a question. A complete session goes
    /// straight to the report in complaints-only mode; otherwise it shows the closing page until
    /// that page has been passed.
    /// </summary>
    private void RenderCurrent()
    {
        showingReport = privacyPage = closingPage = false;
        if (session!.IsComplete)
        {
            if (complaintsOnly || closingAnswered) RenderReport(); else RenderClosing();
            return;
        }
        var node = session.Current!;
        // The stored answer fills the controls, so returning with Back shows the earlier choices.
        var stored = session.CurrentAnswer;
        ResetPage(FormQuestionnaireDefinition.Plain(node.Category), node.MainText, node.HelpText);
        medicationPlan = null!;
        switch (node.Kind)
        {
            case "jn":
                // AddRadio puts the radios into content first; adding them to the table below
                // moves them out of it.
                yes = AddRadio("Ja", "formYes");
                no = AddRadio("Nein", "formNo");
                unknown = AddRadio("Weiß ich nicht", "formUnknown");
                var yesNoRow = new TableLayoutPanel { Name = "formYesNoOptions", ColumnCount = 3, RowCount = 1, Height = 70, Margin = new Padding(0, 0, 0, 8) };
                foreach (var width in new[] { 28f, 28f, 44f }) yesNoRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
                foreach (var choice in new[] { yes, no, unknown })
                {
                    choice.Dock = DockStyle.Fill; choice.Font = new Font("Segoe UI", 18); choice.Margin = Padding.Empty;
                    yesNoRow.Controls.Add(choice, yesNoRow.Controls.Count, 0);
                }
                content.Controls.Add(yesNoRow);
                // Yes or No is restored only from an Answered state. Weiß ich nicht is restored
                // only from an Unknown state without the medication-plan flag, because the plan is
                // stored as Unknown with that flag set.
                yes.Checked = stored?.State == FormAnswerState.Answered && stored.Yes == true;
                no.Checked = stored?.State == FormAnswerState.Answered && stored.Yes == false;
                unknown.Checked = stored?.State == FormAnswerState.Unknown && !stored.MedicationPlanAvailable;
                // The plan radio fills the whole second row and shares the table with Ja, Nein and
                // Weiß ich nicht, so only one of the four can be checked.
                if (node.OffersMedicationPlan)
                {
                    medicationPlan = AddRadio("Medikamentenplan vorhanden", "medicationPlanAvailable");
                    medicationPlan.Font = new Font("Segoe UI", 18);
                    yesNoRow.RowCount = 2;
                    yesNoRow.Height = 140;
                    yesNoRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                    yesNoRow.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                    yesNoRow.Controls.Add(medicationPlan, 0, 1);
                    yesNoRow.SetColumnSpan(medicationPlan, 3);
                    medicationPlan.Dock = DockStyle.Fill;
                    medicationPlan.Checked = stored?.MedicationPlanAvailable == true;
                }
                break;
            case "text":
            case "eingabe":
                // Nodes 3 and 6 get the measurement editor even as text kinds, reading their
                // stored text as a number; other "text" nodes are multiline and "eingabe" nodes
                // single-line.
                if (node.Id == 3 || node.Id == 6)
                    RenderMeasurement(node.Id, stored);
                else
                {
                    input = AddInput("", "formText", stored?.Text ?? "", node.Kind == "text");
                }
                break;
            case "zahl":
                // Number questions pass the node so its minimum, maximum, default and unit apply.
                RenderMeasurement(node.Id, stored, node);
                break;
            case "auswahl":
                foreach (var field in definition.FieldsFor(node.Id))
                {
                    var option = AddRadio(field.Label, "single" + field.Id);
                    // The Tag holds the field id as a long, which Next reads back.
                    option.Tag = field.Id;
                    option.Checked = stored?.SelectedFields.Contains(field.Id) == true;
                }
                break;
            case "node":
                RenderSelection(node, stored);
                break;
        }
        // The Sonstiges box appears only on "node" and "auswahl" pages, and only in
        // complaints-only mode or when the question asks for complaints.
        if ((complaintsOnly || node.AsksComplaints) && node.Kind is "node" or "auswahl")
        {
            var otherPanel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = Padding.Empty, Padding = new Padding(0, 4, 8, 6) };
            otherPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            otherPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            otherPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            var otherLabel = AnnaTheme.Label("Sonstiges:", 12, true);
            otherLabel.Margin = Padding.Empty;
            otherPanel.Controls.Add(otherLabel, 0, 0);
            otherComplaints = new TextBox
            {
                Name = "otherComplaints",
                Text = stored?.OtherComplaints ?? "",
                Multiline = true,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                BackColor = AnnaTheme.Canvas,
                Font = new Font("Segoe UI", 15),
                MaxLength = 6000,
                ScrollBars = ScrollBars.Vertical,
                AccessibleName = "Sonstiges:",
                Margin = Padding.Empty
            };
            otherComplaints.TextChanged += (_, _) => DraftChanged();
            otherPanel.Controls.Add(otherComplaints, 0, 1);
            otherArea.Controls.Add(otherPanel);
            answerSections.RowStyles[1].Height = 90;
        }
        AddButton("Zurück", "formBack", Back);
        // Keine Angabe submits Skipped without reading the page, though Submit still attaches the
        // Sonstiges text.
        AddButton("Keine Angabe", "formSkip", () => Submit(new FormAnswer(FormAnswerState.Skipped, null)));
        AddButton("Weiter", "formNext", Next, true);
        // Position is zero-based, so the first question shows "Frage 1".
        status.Text = $"Frage {session.Position + 1} · {session.Answers.Count} Antworten erfasst";
        Changed();
        // Restoring Checked and Text values above raised change events, so the draft flag is
        // cleared again.
        draftEdited = false;
    }

    private void RenderMeasurement(long node, FormAnswer? stored, FormQuestion? config = null)
    {
        // Starts from the stored value when it was answered and parses, otherwise from the node's
        // default, otherwise from FormMeasurements.Initial. NumericUpDown throws when Value lies
        // outside Minimum and Maximum, so this start value must fit those limits.
        var initial = stored?.State == FormAnswerState.Answered && FormMeasurements.TryValue(stored.Text, out var loaded)
            ? loaded : config?.DefaultValue ?? FormMeasurements.Initial(node);
        number = new NumericUpDown { Name = node == 3 ? "formHeight" : node == 6 ? "formWeight" : "formNumber", Minimum = config?.Minimum ?? FormMeasurements.Minimum(node), Maximum = config?.Maximum ?? FormMeasurements.Maximum(node), Value = initial, DecimalPlaces = 1, Increment = 1, Font = new Font("Segoe UI", 24), BorderStyle = BorderStyle.None, BackColor = AnnaTheme.Canvas, Margin = new Padding(0, 8, 0, 18), AccessibleName = config?.MainText ?? (node == 3 ? "Körpergröße in Zentimetern" : "Gewicht in Kilogramm") };
        number.ThousandsSeparator = false;
        // Large jumps keep the answer quick to find; the adjacent NumericUpDown remains precise to one decimal.
        var slider = new TrackBar
        {
            Name = "formMeasurementSlider",
            Minimum = (int)Math.Ceiling(number.Minimum * 10),
            Maximum = (int)Math.Floor(number.Maximum * 10),
            Value = (int)Math.Round(initial * 10),
            TickFrequency = Math.Max(1, (int)((number.Maximum - number.Minimum) * 10 / 10)),
            LargeChange = 50,
            SmallChange = 10,
            AutoSize = false,
            Height = 58,
            Margin = new Padding(0, 0, 0, 10),
            AccessibleName = number.AccessibleName + " Schieberegler"
        };
        // The flag stops each ValueChanged handler from feeding the other in a loop. editor is
        // captured because the number field is cleared by the next ResetPage.
        var updating = false;
        var editor = number;
        editor.ValueChanged += (_, _) =>
        {
            if (updating) return; updating = true;
            slider.Value = (int)Math.Round(editor.Value * 10); updating = false;
        };
        slider.ValueChanged += (_, _) =>
        {
            if (updating) return; updating = true;
            editor.Value = slider.Value / 10m; updating = false;
        };
        content.Controls.Add(number);
        content.Controls.Add(slider);
        // A slider move sets editor.Value, so this handler also marks slider changes as a draft.
        editor.ValueChanged += (_, _) => DraftChanged();
        if (config?.Unit.Length > 0) AddText(config.Unit, 12);
        // Focus waits until the page is laid out, is skipped when no handle exists yet, and is
        // dropped when a page change has already disposed the editor.
        if (IsHandleCreated) BeginInvoke(() =>
        {
            if (!editor.IsDisposed) { editor.Focus(); editor.Select(0, editor.Text.Length); }
        });
    }
    private RadioButton AddRadio(string text, string name)
    {
        // Radios added straight to content are mutually exclusive with every other radio left in
        // content on that page.
        var radio = new FormRadioButton { Name = name, Text = text, Font = new Font("Segoe UI", 14), Height = 60, Margin = new Padding(0, 0, 0, 10), AccessibleName = text };
        radio.CheckedChanged += (_, _) => DraftChanged();
        content.Controls.Add(radio);
        return radio;
    }
    /// <summary>
    /// Builds a three-way disposition row, a two-column grid of checkbox fields and, below it, text
    /// inputs for the other fields, then enables them to match the disposition.
    /// </summary>
    private void RenderSelection(FormQuestion node, FormAnswer? stored)
    {
        var choices = new TableLayoutPanel { Name = "formSelectionOptions", ColumnCount = 3, RowCount = 1, Height = 70, Margin = new Padding(0, 0, 0, 10) };
        foreach (var width in new[] { 30f, 30f, 40f }) choices.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        content.Controls.Add(choices);
        var column = 0;
        foreach (var choice in new[]
        {
            (Answer: FormAnswerState.Answered, Label: "Auswahl"),
            (Answer: FormAnswerState.NoneApply, Label: "Nichts davon"),
            (Answer: FormAnswerState.Unknown, Label: "Weiß ich nicht")
        })
        {
            var radio = new FormRadioButton
            {
                Name = "formChoice" + choice.Answer,
                Text = choice.Label,
                Font = new Font("Segoe UI", 10),
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 5, 0),
                AccessibleName = choice.Label
            };
            choices.Controls.Add(radio, column++, 0);
            dispositions.Add(choice.Answer, radio);
            // With no stored answer Auswahl is preselected. Checked is set before the handlers are
            // attached, so restoring it does not run them.
            radio.Checked = stored?.State == choice.Answer || (stored == null && choice.Answer == FormAnswerState.Answered);
            radio.CheckedChanged += (_, _) => SetSelectionEnabled();
            radio.CheckedChanged += (_, _) => DraftChanged();
        }
        var fields = definition.FieldsFor(node.Id);
        var checkFields = fields.Where(f => f.Kind == "check").ToArray();
        selectionGrid = new TableLayoutPanel
        {
            Name = "formSelectionGrid",
            ColumnCount = 2,
            RowCount = (checkFields.Length + 1) / 2,
            Margin = Padding.Empty,
            AutoSize = false
        };
        selectionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        selectionGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // The 64 px rows are starting values that FitContent replaces with measured heights.
        for (var row = 0; row < selectionGrid.RowCount; row++) selectionGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 64));
        for (var index = 0; index < checkFields.Length; index++)
        {
            var field = checkFields[index];
            var box = new FormCheckBox
            {
                Name = "field" + field.Id,
                Text = FormQuestionnaireDefinition.Plain(field.Label),
                Font = new Font("Segoe UI", 12),
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, 8, 8),
                Checked = stored?.SelectedFields.Contains(field.Id) == true
            };
            checks.Add(field.Id, box);
            selectionGrid.Controls.Add(box, index % 2, index / 2);
            box.CheckedChanged += (_, _) => DraftChanged();
        }
        content.Controls.Add(selectionGrid);
        foreach (var field in fields.Where(f => f.Kind != "check"))
            values.Add(field.Id, AddInput(field.Label, "field" + field.Id, stored?.FieldValues.GetValueOrDefault(field.Id) ?? ""));
        SetSelectionEnabled();
    }

    private void SetSelectionEnabled()
    {
        // The fields stay usable only while Auswahl is chosen. Disabled fields keep their state,
        // but Next ignores them for Nichts davon and Weiß ich nicht.
        var answered = dispositions.TryGetValue(FormAnswerState.Answered, out var answer) && answer.Checked;
        foreach (var box in checks.Values) box.Enabled = answered;
        foreach (var box in values.Values) box.Enabled = answered;
    }

    /// <summary>
    /// Turns the page's controls into one FormAnswer by question kind and submits it. For "jn", a
    /// Sonstiges text alone counts as Unknown. For "auswahl" it counts as Answered without a
    /// selection. Other kinds submit the de-DE measurement, such as 72.5 → "72,5", or the text as
    /// typed.
    /// </summary>
    private void Next()
    {
        var node = session!.Current!;
        if (node.Kind == "jn")
        {
            if (medicationPlan?.Checked == true)
                Submit(new FormAnswer(FormAnswerState.Unknown, null, MedicationPlanAvailable: true));
            else if (unknown?.Checked == true)
                Submit(new FormAnswer(FormAnswerState.Unknown, null));
            else if (yes?.Checked == true || no?.Checked == true)
                Submit(new FormAnswer(FormAnswerState.Answered, yes.Checked));
            else if (!string.IsNullOrWhiteSpace(otherComplaints?.Text))
                Submit(new FormAnswer(FormAnswerState.Unknown, null));
            else Error("Bitte Ja, Nein oder Weiß ich nicht auswählen.");
        }
        else if (node.Kind == "auswahl")
        {
            // Only a checked radio whose Tag is a long field id counts as a selection.
            if (content.Controls.OfType<RadioButton>().FirstOrDefault(r => r.Checked)?.Tag is long selected)
                Submit(new FormAnswer(FormAnswerState.Answered, null, "", [selected]));
            else if (!string.IsNullOrWhiteSpace(otherComplaints?.Text))
                Submit(new FormAnswer(FormAnswerState.Answered, null));
            else Error("Bitte eine Antwort auswählen.");
        }
        else if (node.Kind == "node")
        {
            // Indexing needs all three disposition radios, which RenderSelection always creates on
            // "node" pages. Selected ids and non-blank field values are submitted untrimmed.
            if (dispositions[FormAnswerState.NoneApply].Checked) Submit(new FormAnswer(FormAnswerState.NoneApply, null));
            else if (dispositions[FormAnswerState.Unknown].Checked) Submit(new FormAnswer(FormAnswerState.Unknown, null));
            else Submit(new FormAnswer(FormAnswerState.Answered, null,
                "",
                [.. checks.Where(static x => x.Value.Checked).Select(static x => x.Key)],
                values.Where(static x => !string.IsNullOrWhiteSpace(x.Value.Text)).ToDictionary(static x => x.Key, static x => x.Value.Text)));
        }
        else Submit(new FormAnswer(FormAnswerState.Answered, null, number != null ? number.Value.ToString("0.#", CultureInfo.GetCultureInfo("de-DE")) : input?.Text ?? ""));
    }

    private void Submit(FormAnswer answer)
    {
        try
        {
            // Sonstiges text is attached to every answer, empty when the page has no box.
            session!.Submit(answer with { OtherComplaints = otherComplaints?.Text ?? "" });
            RenderCurrent();
        }
        catch (ArgumentException ex) { Error(ex.Message); }
        catch (InvalidDataException) { Error("Die Folgefrage fehlt. Bitte das Praxis-Team ansprechen. Ihre Angaben bleiben erhalten."); }
    }

    /// <summary>
    /// Steps one page back. From the report it unconfirms, then returns to the last question in
    /// complaints-only mode or to privacy otherwise. Privacy goes to closing. Closing saves the
    /// preferences and re-enters the questions. The first question leads to the welcome page, and
    /// any other question steps back once.
    /// </summary>
    private void Back()
    {
        if (showingReport)
        {
            session!.Unconfirm();
            showingReport = false;
            if (complaintsOnly) { session.Back(); RenderCurrent(); }
            else RenderPrivacy();
        }
        else if (privacyPage)
        {
            privacyPage = false;
            RenderClosing();
        }
        else if (closingPage) { SavePreferences(); closingPage = closingAnswered = false; session!.Back(); RenderCurrent(); }
        else if (session!.Position == 0 && !session.IsComplete)
        {
            if (BeforeDiscard?.Invoke() == false) return;
            // The session is dropped here without being archived.
            session = null;
            RenderWelcome();
        }
        else { session!.Back(); RenderCurrent(); }
    }

    private void RenderClosing()
    {
        // The two service radios sit directly in content and exclude each other, while the
        // internet radios share their own table as a separate group; both are preset from the
        // session's preferences.
        closingPage = true; showingReport = false;
        ResetPage("Ihre Wünsche an die Praxis", "Wie möchten Sie informiert werden?");
        AddText("Liebe Patienten,\nWir möchten unsere Patienten individuell und optimal behandeln!\nWas möchten Sie?", 13, true);
        insured = AddRadio("Ich möchte nur diejenigen Leistungen in Anspruch nehmen, die medizinisch notwendig sind und von meiner Krankenkasse erstattet werden.", "formInsuredOnly");
        additional = AddRadio("Ich möchte optimal behandelt werden. Bitte informieren Sie mich deshalb unverbindlich über ergänzende Gesundheitsleistungen, die für mich geeignet und medizinisch sinnvoll sind, auch wenn Sie über das Leistungsspektrum meiner Krankenkasse hinausgehen.", "formAdditionalServices");
        insured.Font = additional.Font = new Font("Segoe UI", 12);
        insured.Checked = session!.Preferences.Services == HealthServiceChoice.InsuredOnly;
        additional.Checked = session.Preferences.Services == HealthServiceChoice.AdditionalInformation;
        AddText("Nutzen Sie das Internet?", 13, true);
        var internetRow = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Height = 62, Margin = new Padding(0, 0, 0, 14) };
        internetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        internetRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        internetYes = new FormRadioButton { Name = "formInternetYes", Text = "Ja", Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) };
        internetNo = new FormRadioButton { Name = "formInternetNo", Text = "Nein", Dock = DockStyle.Fill, Margin = Padding.Empty };
        internetRow.Controls.Add(internetYes, 0, 0);
        internetRow.Controls.Add(internetNo, 1, 0);
        content.Controls.Add(internetRow);
        internetYes.Font = internetNo.Font = new Font("Segoe UI", 18);
        internetYes.Checked = session.Preferences.InternetUse == true;
        internetNo.Checked = session.Preferences.InternetUse == false;
        AddText("Vielen Dank, dass Sie sich für die Beantwortung der Fragen Zeit genommen haben!\n\nIhr Praxisteam");
        AddButton("Zurück", "formBack", Back);
        // Preferences are saved before RenderPrivacy replaces the page controls.
        AddButton("Zum Datenschutz", "formNext", () => { SavePreferences(); closingAnswered = true; RenderPrivacy(); }, true);
        status.Text = "Die Auswahl ist unverbindlich und kann offen bleiben.";
        Changed();
    }

    private void SavePreferences()
    {
        // When nothing is checked the result is Unanswered and null, so the page can be left open.
        session!.SetPreferences(new PracticePreferences(
            insured?.Checked == true ? HealthServiceChoice.InsuredOnly :
            additional?.Checked == true ? HealthServiceChoice.AdditionalInformation :
            HealthServiceChoice.Unanswered,
            internetYes?.Checked == true ? true :
            internetNo?.Checked == true ? false : null));
    }

    private void RenderPrivacy()
    {
        // The information text comes from the snapshot taken at Start, not from the current
        // settings.
        privacyPage = true; closingPage = showingReport = false;
        ResetPage("Datenschutz und Einwilligungen", "Ihre Daten bleiben vertraulich.", "Bitte lesen Sie die Information. Einwilligungen sind freiwillig und einzeln wählbar.");
        content.Controls.Add(new TextBox { Name = "privacyInformation", Text = privacySnapshot.Information(), Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = AnnaTheme.Canvas, ScrollBars = ScrollBars.Vertical, Font = new Font("Segoe UI", 12), Height = 300, Margin = new Padding(0, 0, 0, 18) });
        AddText(PracticePrivacy.ConsentIntro, 12);
        // A consent stays checked only when an earlier declaration had it at the same index;
        // ElementAtOrDefault gives false for missing entries.
        consentChoices = [.. PracticePrivacy.Choices.Select((value, i) => new FormCheckBox { Name = "consent" + i, Text = value, Font = new Font("Segoe UI", 12), Height = 120, Margin = new Padding(0, 0, 0, 12), Checked = session!.Consent?.Choices.ElementAtOrDefault(i) == true })];
        foreach (var choice in consentChoices) content.Controls.Add(choice);
        // The signer defaults to the earlier signer, or else to the patient's name.
        signer = AddInput("Erklärung abgegeben von (Patient/in bzw. gesetzliche Vertretung)", "consentSigner", session!.Consent?.Signer ?? session.Patient.Name);
        AddButton("Zurück", "formBack", Back);
        AddButton("Zur Übersicht", "formNext", () => CompletePrivacy(false), true);
        status.Text = "Kein Kästchen ist vorausgewählt. Ohne Einwilligung können Sie fortfahren.";
        Changed();
    }

    /// <summary>Asks once about consents left open, then records the consent declaration and shows the summary.</summary>
    private void CompletePrivacy(bool reviewed)
    {
        // On the first call the warning dialog lists the consents left open, and cancelling keeps
        // the page. A signer is required only when at least one consent is chosen. The last
        // argument records that open consents were acknowledged in the dialog.
        var choices = consentChoices.Select(c => c.Checked).ToArray();
        var missing = PrivacyConsent.MissingTitles(choices);
        if (missing.Length > 0 && !reviewed)
        {
            using var warning = new ConsentWarningDialog(missing);
            if (warning.ShowDialog(this) != DialogResult.OK) return;
            reviewed = true;
        }
        if (choices.Any(c => c) && string.IsNullOrWhiteSpace(signer.Text))
        {
            Error("Bitte den Namen der erklärenden Person angeben oder die freiwilligen Einwilligungen abwählen.");
            return;
        }
        session!.SetConsent(new PrivacyConsent(choices, DateTimeOffset.Now, privacySnapshot.Document(), signer.Text.Trim(), missing.Length > 0 && reviewed));
        RenderReport();
    }

    private void RenderReport()
    {
        showingReport = true;
        closingPage = privacyPage = false;
        ResetPage("Abschluss", "Vielen Dank. Bitte prüfen Sie Ihre Angaben.");
        // The session summary is trimmed to its table, but the page still shows the whole table.
        var report = session!.Summary();
        // Only the table part is shown; it starts at its header line.
        var marker = report.IndexOf("Bereich\tAngaben", StringComparison.Ordinal);
        if (marker >= 0) report = report[marker..];
        var tables = new SummaryView
        {
            Name = "formReport",
            Text = report,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 12),
            BackColor = Color.White,
            WordWrap = true,
            Height = Math.Max(120, body.ClientSize.Height - 18),
            Margin = Padding.Empty
        };
        content.Controls.Add(tables);
        AddButton("Zurück", "formBack", Back);
        // Confirming rebuilds the report, which then hides this button and shows the confirmed
        // status.
        if (!session.PatientConfirmed) AddButton("Angaben bestätigen", "confirmQuestionnaire", () => { session.Confirm(); RenderReport(); }, true);
        AddButton("Kopieren", "copyQuestionnaire", CopyReport);
        // The record is archived first, and SaveOutput is called with a freshly built record only
        // after that succeeded.
        AddButton("Speichern", "exportQuestionnaire", () =>
        {
            if (!patientMode && SaveReport())
            {
                var saved = ArchiveRecord();
                if (saved != null) SaveOutput?.Invoke(saved);
            }
        });
        status.Text = session.PatientConfirmed ? "Angaben bestätigt. Bitte geben Sie das Gerät an das Praxis-Team zurück." : "Mit Zurück können Sie Antworten prüfen und ändern.";
        Changed();
    }

    public void RefreshOutputOptions()
    {
        // Re-reads the setting and rebuilds the report when it is on screen, so the change is
        // visible at once.
        if (session == null) return;
        session.IncludeUnremarkableFindings = IncludeUnremarkableProvider();
        if (showingReport) RenderReport();
    }

    private void CopyReport()
    {
        if (patientMode) return;
        // Copies the full summary, not just the shown table; ExternalException means the clipboard
        // is in use.
        try { TabularSummary.Copy(session!.Summary()); status.Text = "In die Zwischenablage kopiert."; FitContent(); }
        catch (ExternalException) { Error("Die Zwischenablage ist belegt. Bitte erneut versuchen."); }
    }

    /// <summary>Saves the record to the encrypted archive and reports whether that succeeded.</summary>
    private bool SaveReport()
    {
        // Returns false in patient mode, when there is no record, or when the delegate is missing
        // or returns false; the status line changes only on success.
        if (patientMode) return false;
        var record = ArchiveRecord();
        if (record == null) return false;
        var saved = SaveToArchive?.Invoke(record) == true;
        if (saved)
        {
            status.Text = "Anamnese lokal verschlüsselt gespeichert.";
            FitContent();
        }
        return saved;
    }

    /// <summary>Supplies an anonymous preview that exercises the generalized forms and the complete report.</summary>
    public void ShowExample()
    {
        // Takes the provider's privacy object directly rather than a copy, then answers every
        // question. Some ids get sample values, other yes/no questions get No, "node" questions
        // get Nichts davon and the rest are skipped. The loop stops after 100 passes even if the
        // session never completes.
        privacySnapshot = PrivacyProvider();
        session = new FormQuestionnaireSession(definition, complaintsOnly)
        {
            Patient = PatientProvider() ?? new FormPatient("Erika", "Beispiel", "12.03.1980", "weiblich")
        };
        intro = false;
        // Answers every question in turn, with sample values for a few of them.
        for (var pass = 0; !session.IsComplete && pass < 100; pass++)
        {
            var question = session.Current!;
            session.Submit(question.Id switch
            {
                3 => new FormAnswer(FormAnswerState.Answered, null, "175"),
                6 => new FormAnswer(FormAnswerState.Answered, null, "80"),
                10 => new FormAnswer(FormAnswerState.Answered, true),
                100 => new FormAnswer(FormAnswerState.Answered, null, "Ramipril 5 mg morgens eine Tablette."),
                200 => new FormAnswer(FormAnswerState.Answered, false),
                290 => new FormAnswer(FormAnswerState.Answered, true),
                300 => new FormAnswer(FormAnswerState.Answered, null, "", [11]),
                _ when question.Kind == "jn" => new FormAnswer(FormAnswerState.Answered, false),
                _ when question.Kind == "node" => new FormAnswer(FormAnswerState.NoneApply, null),
                _ => new FormAnswer(FormAnswerState.Skipped, null)
            });
        }
        session.SetPreferences(new(HealthServiceChoice.InsuredOnly, true));
        // Marks the closing page as answered so the report follows directly.
        closingAnswered = true;
        RenderReport();
    }

    /// <summary>Shows a preset page, answering the earlier questions with sample values.</summary>
    internal void ShowPreview(string page)
    {
        // The review, privacy and closing pages all build on the finished example session;
        // "newpatient" leaves the control unchanged.
        if (page == "newpatient-review") { ShowExample(); return; }
        if (page == "form-privacy") { ShowExample(); RenderPrivacy(); return; }
        if (page == "form-closing") { ShowExample(); session!.SetPreferences(new(HealthServiceChoice.Unanswered, null)); closingAnswered = false; RenderClosing(); return; }
        if (page == "newpatient") return;
        // Other pages use a fresh full questionnaire, not the complaints-only mode.
        session = new FormQuestionnaireSession(definition, false)
        {
            Patient = PatientProvider() ?? new FormPatient("Erika", "Beispiel", "12.03.1980", "weiblich")
        };
        intro = false;
        if (page == "form-family" || page == "form-family-options" || page == "form-operations" || page == "form-medication-plan" || page == "form-mental-health" || page == "form-mental-health-options")
        {
            // Answers with neutral values until the question the page name targets comes up.
            while (!session.IsComplete)
            {
                var question = session.Current!;
                if (page == "form-medication-plan" && question.OffersMedicationPlan || page.StartsWith("form-family") && question.Key == "familie" || page == "form-operations" && question.Key == "operationen" || page.StartsWith("form-mental-health") && question.Category == "Psychische Gesundheit") break;
                session.Submit(question.Kind switch
                {
                    "zahl" => new FormAnswer(FormAnswerState.Answered, null, question.DefaultValue.ToString(CultureInfo.GetCultureInfo("de-DE"))),
                    "jn" => new FormAnswer(FormAnswerState.Answered, false),
                    "node" => new FormAnswer(FormAnswerState.NoneApply, null),
                    _ => new FormAnswer(FormAnswerState.Skipped, null)
                });
            }
            // The "options" variants answer the target question with Yes, so the page shown is the
            // one that follows that answer.
            if (page == "form-family-options" || page == "form-operations" || page == "form-mental-health-options") session.Submit(new(FormAnswerState.Answered, true));
            RenderCurrent(); return;
        }
        if (page == "form-start") { RenderCurrent(); return; }
        if (page == "form-height") { RenderCurrent(); return; }
        // Answers the current question with 175, then the next with 80, matching the values used
        // for ids 3 and 6 in ShowExample.
        session.Submit(new(FormAnswerState.Answered, null, "175"));
        if (page == "form-weight") { RenderCurrent(); return; }
        session.Submit(new(FormAnswerState.Answered, null, "80"));
        if (page == "form-medication") session.Submit(new(FormAnswerState.Answered, true));
        else if (page == "form-selection" || page == "form-long-selection" || page == "form-hals" || page == "form-hals-options")
        {
            // Three yes/no answers follow; the third is Yes except on the "hals" pages.
            session.Submit(new(FormAnswerState.Answered, false));
            session.Submit(new(FormAnswerState.Answered, false));
            session.Submit(new(FormAnswerState.Answered, !page.StartsWith("form-hals")));
            if (page.StartsWith("form-hals"))
            {
                while (session.Current!.Key is "familie" or "operationen") session.Submit(new(FormAnswerState.Answered, false));
                session.Submit(new(FormAnswerState.Answered, false));
            }
            if (page == "form-hals-options") session.Submit(new(FormAnswerState.Answered, true));
        }
        RenderCurrent();
        // Next runs on the untouched page, so its validation result is shown.
        if (page == "form-validation") Next();
    }

    /// <summary>
    /// Both events refit the page; the fitting flag absorbs the repeated calls.
    /// </summary>
    private void BodyResized(object? sender, EventArgs e) => FitContent();
    private void BodySizeChanged(object? sender, EventArgs e) => FitContent();
}
