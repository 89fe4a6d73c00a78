/*
 * Builds a modal settings dialog, with one tab per area, that edits a copy of AnnaSettings and
 * writes it through SettingsStore when Speichern is pressed. The constructor creates every tab's
 * controls and closes over them in lambdas, so the save handler reads the current field values
 * directly. Stack, Add and FitLabels lay out each tab as a single column of fixed-height rows.
 * FitLabels makes rows taller when wrapped label text needs more room. Result starts as the
 * incoming settings and is replaced after a successful save or a completed setup wizard, and the
 * dialog stays open after saving.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using NAudio.Wave;

namespace ANNA;

sealed class SettingsForm : Form
{
    /// <summary>
    /// Replaced only by a successful store save or an OK from the setup wizard, so closing without
    /// saving leaves the last accepted settings here.
    /// </summary>
    public AnnaSettings Result { get; private set; }

    /// <summary>
    /// When store is null, a new SettingsStore is created at the moment of saving rather than here.
    /// </summary>
    public SettingsForm(AnnaSettings settings, SettingsStore? store = null)
    {
        Result = settings;
        Text = "ANNA · Einstellungen";
        Font = new Font("Segoe UI", 12);
        // These sizes are later clamped to the screen's working area in OnLoad.
        ClientSize = new Size(1830, 1230); MinimumSize = new Size(1000, 740);
        StartPosition = FormStartPosition.CenterParent; BackColor = AnnaTheme.Canvas;
        AnnaBrand.ApplyIcon(this);
        // The three rows are a fixed 82-pixel header, the tab control filling the remaining space,
        // and a fixed 78-pixel button bar.
        var page = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, RowCount = 3 };
        page.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 82));
        page.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        page.RowStyles.Add(new RowStyle(SizeType.Absolute, 78));
        page.Controls.Add(AnnaTheme.Label("ANNA einrichten", 20, true), 0, 0);
        var tabs = new SettingsTabs { Dock = DockStyle.Fill };
        // Pages are numbered in the order this is called, and the save handler relies on those
        // numbers: 3 is the privacy tab and 4 is the tablet lock tab.
        TabPage Tab(string name)
        {
            var tab = new TabPage(name) { BackColor = AnnaTheme.Canvas, Font = new Font("Segoe UI", 12), Padding = new Padding(18), AutoScroll = true };
            tabs.TabPages.Add(tab);
            return tab;
        }

        var access = Stack(Tab("ANNA-Lizenz"));
        Add(access, AnnaTheme.Label("ANNA funktioniert unabhängig von EDDA. Bestehende und neue Sytezo-Konten erhalten drei Monate ANNA-Lizenz. Die Nummer finden Sie in Ihrem Benutzerkonto.", 12), 102);
        var email = Entry(settings.Email, "sytezoEmail");
        // A stored license is shown only if it begins with "ANNA-" in any letter case; otherwise
        // the field starts empty.
        var license = Entry(settings.License.StartsWith("ANNA-", StringComparison.OrdinalIgnoreCase) ? settings.License : "", "sytezoLicense");
        Add(access, AnnaTheme.Label("Email", 12, true), 34); Add(access, email, 52);
        Add(access, AnnaTheme.Label("ANNA-Lizenznummer", 12, true), 34); Add(access, license, 52);
        var accountActions = AnnaTheme.Actions();
        accountActions.Controls.Add(AnnaTheme.Button("Benutzerkonto öffnen", () => Open("https://www.sytezo.de/profil.php"), false));
        accountActions.Controls.Add(AnnaTheme.Button("Registrieren", () => Open("https://www.sytezo.de/neuregister.php"), false));
        Add(access, accountActions, 72);
        var verified = AnnaTheme.Label("", 11, false);
        // The button is created with an empty action so that an async handler can be attached, and
        // the handler awaits the verification.
        var check = AnnaTheme.Button("Lizenz prüfen", () => { }, false);
        check.Click += async (_, _) =>
        {
            // Disabling the button stops a second verification from starting while one is still in
            // flight. The finally block always re-enables it.
            check.Enabled = false;
            // Verification uses a temporary settings object built from the unsaved field text, so
            // it can be checked before saving. Only the listed exception types are caught and
            // shown in the label.
            try { verified.Text = await AnnaLicense.VerifyAsync(new AnnaSettings { Email = email.Text, License = license.Text }); }
            catch (Exception error) when (error is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException) { verified.Text = error.Message; }
            finally { check.Enabled = true; }
        };
        Add(access, check, 62); Add(access, verified, 60);
        Add(access, AnnaTheme.Label("Alle KI-Verbindungen laufen über Sytezo. Anbieter-Keys werden auf dem Server verwaltet. Der Verbrauch wird mit dem Sytezo-API-Guthaben verrechnet.", 11), 100);

        var voice = Stack(Tab("Sprache"));
        Add(voice, AnnaTheme.Label("Zuhören, Rückfragen und Zusammenfassung über Sytezo.\n\nNormales Sprechtempo · warm und freundlich\nUnsere ANNA-Figur wird lokal animiert.", 12), 160);
        var device = new ComboBox { Name = "microphoneSelection", DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        device.Items.Add("Windows-Standardmikrofon");
        // Item i+1 is NAudio input device i, and item 0 stands for the system default.
        for (var index = 0; index < WaveIn.DeviceCount; index++) device.Items.Add(WaveIn.GetCapabilities(index).ProductName);
        // The stored Microphone of -1 selects item 0. If the stored index is 5 but only two
        // devices exist, 6 is clamped to 2, which is the last device.
        device.SelectedIndex = Math.Clamp(settings.Microphone + 1, 0, device.Items.Count - 1);
        Add(voice, AnnaTheme.Label("Eingabegerät", 12, true), 34); Add(voice, device, 54);
        var endpointNote = AnnaTheme.Label("Die Sprachsitzung verwendet den Google-Cloud-EU-Endpunkt. Es erfolgt kein automatischer Wechsel auf einen globalen Endpunkt oder ein anderes Modell.", 12);
        Add(voice, endpointNote, 110);
        Add(voice, AnnaTheme.Label("Formular-Fragebögen übertragen keine Antworten an eine KI. Anamnesen werden lokal verschlüsselt archiviert. Die ANNA-Figur wird lokal animiert; ihr Bild wird nicht an Google übertragen. Die EU-Region ist keine automatische Zusage einer aufbewahrungsfreien Verarbeitung beim Anbieter.", 11), 130);

        var findings = Stack(Tab("Fragebögen"));
        var normalFindings = new FormCheckBox { Name = "includeUnremarkableFindings", Text = "Unauffällige Befunde in die Anamnese", Checked = settings.IncludeUnremarkableFindings, BackColor = AnnaTheme.Canvas };
        Add(findings, normalFindings, 76);
        Add(findings, AnnaTheme.Label("Die Option ist für neue Konfigurationen standardmäßig aktiviert. Bei ausgeschalteter Option entfallen verneinte Beschwerden. Es erscheinen nur tatsächlich beantwortete Angaben; nicht erhobene Befunde werden nie ergänzt.", 11), 108);
        Add(findings, AnnaTheme.Label("Fragen, Antworttypen, Auswahlantworten und Folgefragen sind für beide Fragebögen getrennt bearbeitbar. Änderungen gelten ab dem nächsten Fragebogen.", 12), 130);
        // Opens the questionnaire editor modally and disposes it afterwards. Nothing from it is
        // copied into this form's settings.
        var edit = AnnaTheme.Button("Fragebögen bearbeiten", () =>
        {
            using var editor = new QuestionnaireEditor();
            editor.ShowDialog(this);
        }, true);
        edit.Name = "editQuestionnaires";
        Add(findings, edit, 70);
        // The QuestionnaireStore is created here only to display its DirectoryPath.
        Add(findings, AnnaTheme.Label("Vorlagen werden außerhalb des Programmordners gespeichert und bei Updates beibehalten:\n" + new QuestionnaireStore().DirectoryPath, 11), 145);
        var privacyTab = Stack(Tab("Datenschutz"));
        Add(privacyTab, AnnaTheme.Label("Praxisangaben für die Datenschutzinformation am Ende des Neupatienten-Fragebogens. Bitte an die verantwortliche Praxis und die tatsächlichen Empfänger anpassen.", 12), 96);
        var inputs = new List<TextBox>();
        // A missing Privacy object falls back to an empty PracticePrivacy so the six fields still
        // appear.
        var privacy = settings.Privacy ?? new PracticePrivacy();
        // The order of these six fields fixes the positions in inputs, from 0 for Practice to 5
        // for Authority. The wizard handler and the save handler both depend on this order.
        foreach (var item in new[]
        {
            ("Verantwortliche Praxis", privacy.Practice), ("Praxisanschrift", privacy.Address), ("Kontakt (E-Mail / Telefon)", privacy.Contact),
            ("Datenschutzbeauftragter / Datenschutzkontakt", privacy.DataProtectionOfficer), ("Konkrete Empfänger / kooperierende Labore", privacy.Providers),
            ("Zuständige Datenschutzaufsichtsbehörde", privacy.Authority)
        })
        {
            Add(privacyTab, AnnaTheme.Label(item.Item1, 11, true), 32);
            var box = Entry(item.Item2, "privacy" + inputs.Count);
            box.Multiline = true; box.ScrollBars = ScrollBars.Vertical; inputs.Add(box); Add(privacyTab, box, 76);
        }
        // Both locals are captured by the wizard and save handlers and updated by them. A later
        // save therefore uses whichever values were set most recently.
        var codeHash = settings.TabletCodeHash;
        var setupCompleted = settings.SetupCompleted;
        var lockTab = Stack(Tab("Tabletsperre"));
        Add(lockTab, AnnaTheme.Label("Legen Sie einen vierstelligen Code für das Praxis-Team fest. Sperren blendet die Praxisfunktionen aus; die Patientenbefragung bleibt bedienbar.", 12), 120);
        // Both fields are masked and limited to four characters.
        var pin = Entry("", "tabletCode"); var repeat = Entry("", "tabletCodeConfirm"); pin.MaxLength = repeat.MaxLength = 4; pin.UseSystemPasswordChar = repeat.UseSystemPasswordChar = true;
        var codeStatus = AnnaTheme.Label(TabletLockCode.IsConfigured(codeHash) ? "Entsperrcode ist eingerichtet. Für eine Änderung beide Felder ausfüllen." : "Bitte einen Entsperrcode festlegen.", 11);
        Add(lockTab, codeStatus, 78);
        Add(lockTab, AnnaTheme.Label("Entsperrcode · vier Ziffern", 12, true), 38); Add(lockTab, pin, 54);
        Add(lockTab, AnnaTheme.Label("Entsperrcode wiederholen", 12, true), 38); Add(lockTab, repeat, 54);
        Add(lockTab, AnnaTheme.Button("Einrichtungsassistent starten", () =>
        {
            // The wizard starts from Result rather than settings, so anything saved earlier in
            // this dialog carries into it.
            using var wizard = new SetupWizard(Result);
            if (wizard.ShowDialog(this) != DialogResult.OK) return;
            // Only email, license, microphone, privacy and the code-related locals are pushed back
            // into the visible fields.
            Result = wizard.Result;
            codeHash = Result.TabletCodeHash;
            setupCompleted = Result.SetupCompleted;
            email.Text = Result.Email;
            license.Text = Result.License;
            device.SelectedIndex = Math.Clamp(Result.Microphone + 1, 0, device.Items.Count - 1);
            var wizardPrivacy = Result.Privacy;
            string[] privacyValues = [wizardPrivacy.Practice, wizardPrivacy.Address, wizardPrivacy.Contact, wizardPrivacy.DataProtectionOfficer, wizardPrivacy.Providers, wizardPrivacy.Authority];
            // This index loop relies on privacyValues having the same order as the fields created
            // above.
            for (var index = 0; index < inputs.Count; index++) inputs[index].Text = privacyValues[index];
            // The wizard has already set a code, so both fields are cleared. At save time, empty
            // fields combined with a configured code keep the existing hash.
            pin.Clear();
            repeat.Clear();
            codeStatus.Text = "Entsperrcode ist eingerichtet.";
        }, false), 76);
        var instructionTab = Tab("KI-Anweisungen");
        instructionTab.Name = "conversationInstructionsTab";
        var instructionEditor = new ConversationInstructionsEditor(settings.ConversationInstructions);
        instructionTab.Controls.Add(instructionEditor);
        var exportTab = Tab("Gespräch speichern");
        exportTab.Name = "conversationExportTab";
        var export = Stack(exportTab);
        var autoExport = new FormCheckBox { Name="autoExportConversation", Text="Alle Anamnesearten nach Abschluss automatisch als Datei speichern", Checked=settings.AutoExportConversation, BackColor=AnnaTheme.Canvas };
        Add(export, autoExport, 88);
        Add(export, AnnaTheme.Label("Zielordner", 12, true), 34);
        var exportDirectory = Entry(settings.ConversationExportDirectory, "conversationExportDirectory");
        Add(export, exportDirectory, 56);
        var browse = AnnaTheme.Button("Ordner auswählen", () =>
        {
            using var dialog = new FolderBrowserDialog { Description = "Zielordner für abgeschlossene Gespräche auswählen", SelectedPath=exportDirectory.Text };
            if (dialog.ShowDialog(this) == DialogResult.OK) exportDirectory.Text = dialog.SelectedPath;
        }, false);
        browse.Name="browseConversationExport";
        Add(export, browse, 66);
        Add(export, AnnaTheme.Label("Dateiformat", 12, true), 34);
        var exportFormat = new ComboBox { Name="conversationExportFormat", DropDownStyle=ComboBoxStyle.DropDownList, FlatStyle=FlatStyle.Flat };
        exportFormat.Items.AddRange(["PDF", "TXT"]);
        // Any stored format other than exactly "TXT" is shown as PDF.
        exportFormat.SelectedItem = settings.ConversationExportFormat=="TXT" ? "TXT" : "PDF";
        Add(export, exportFormat, 56);
        var exportStatus = AnnaTheme.Label("", 11);
        Add(export, AnnaTheme.Button("Zielordner testen", () =>
        {
            try
            {
                // The folder is tested with the trimmed path and the chosen format. If nothing is
                // selected, PDF is assumed.
                AutomaticConversationExport.TestDirectory(exportDirectory.Text.Trim(), exportFormat.SelectedItem?.ToString() ?? "PDF");
                exportStatus.Text="Der Zielordner ist beschreibbar."; exportStatus.ForeColor=AnnaTheme.Accent;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or ArgumentException or System.Security.SecurityException)
            {
                exportStatus.Text="Zielordner nicht beschreibbar: "+error.Message; exportStatus.ForeColor=Color.Firebrick;
            }
            // The status text changes length, so the rows are measured again to fit its wrapped
            // height.
            FitLabels(export);
        }, false), 66);
        Add(export, exportStatus, 66);
        Add(export, AnnaTheme.Label("Speichern schreibt in den angegebenen lokalen Ordner und den aktivierten Netzwerkordner. Die Automatikoption gilt nur für das Speichern nach Abschluss. Ohne Ausgabeordner bleibt das verschlüsselte Archiv verfügbar.", 12), 130);
        Add(export, AnnaTheme.Label("PDF und TXT sind unverschlüsselte Exportdateien. Wählen Sie einen geschützten Praxisordner. Die lokale verschlüsselte Archivierung bleibt unabhängig von dieser Option immer aktiv.", 11), 118);
        var networkTab = Tab("Netzwerkübertragung");
        networkTab.Name = "networkTransferTab";
        // A missing NetworkTransfer falls back to a default WindowsNetworkOptions.
        var network = new WindowsNetworkSettings(settings.NetworkTransfer ?? new WindowsNetworkOptions());
        networkTab.Controls.Add(network);
        page.Controls.Add(tabs, 0, 1);

        var actions = AnnaTheme.Actions();
        var save = AnnaTheme.Button("Speichern", () =>
        {
            // If the instructions editor rejects its content, saving stops and that tab is brought
            // forward.
            if (!instructionEditor.TrySnapshot(out var instructions))
            {
                tabs.SelectedTab = instructionTab;
                return;
            }
            var updatedCodeHash = codeHash;
            // A new code is needed when either field has text or no code exists yet. For example,
            // with a code configured and both fields empty, the old hash is kept unchanged.
            if (pin.Text.Length > 0 || repeat.Text.Length > 0 || !TabletLockCode.IsConfigured(codeHash))
            {
                if (!TabletLockCode.IsCode(pin.Text) || pin.Text != repeat.Text)
                {
                    // Index 4 is the tablet lock tab, because of the order in which Tab was
                    // called.
                    tabs.SelectedIndex = 4;
                    codeStatus.Text = "Bitte zweimal denselben vierstelligen Entsperrcode eingeben.";
                    return;
                }
                updatedCodeHash = TabletLockCode.Create(pin.Text);
            }
            // Microphone reverses the combo offset, so item 0 becomes -1. TabletLocked is copied
            // from the settings passed to the constructor. Several flags are set to fixed values
            // on every save.
            var updatedSettings = new AnnaSettings { Email = email.Text.Trim(), License = license.Text.Trim().ToUpperInvariant(), Microphone = device.SelectedIndex - 1,
                GptLiveTest = false, TabletCodeHash = updatedCodeHash, TabletLocked = settings.TabletLocked, SetupCompleted = setupCompleted,
                IncludeUnremarkableFindings = normalFindings.Checked, ConversationInstructions=instructions, ConversationInstructionDefaultsApplied=true, ClinicalQuestionUpdatesApplied=true,
                AutoExportConversation=autoExport.Checked, ConversationExportDirectory=exportDirectory.Text.Trim(), ConversationExportFormat=exportFormat.SelectedItem?.ToString() ?? "PDF",
                NetworkTransfer=network.Snapshot(),
                Privacy = new PracticePrivacy { Practice = inputs[0].Text.Trim(), Address = inputs[1].Text.Trim(), Contact = inputs[2].Text.Trim(), DataProtectionOfficer = inputs[3].Text.Trim(), Providers = inputs[4].Text.Trim(), Authority = inputs[5].Text.Trim() }
            };
            // Validation runs in order: export settings, then network settings, then the required
            // privacy fields. The first failure switches to the matching tab and stops the save.
            try { AutomaticConversationExport.Validate(updatedSettings); }
            catch (ArgumentException error)
            {
                tabs.SelectedTab = exportTab;
                MessageBox.Show(this, error.Message, "ANNA · Gespräch speichern");
                return;
            }
            // Network settings are validated only when the transfer is enabled.
            try { if (updatedSettings.NetworkTransfer.Enabled) updatedSettings.NetworkTransfer.Validate(); }
            catch (ArgumentException error)
            {
                tabs.SelectedTab = networkTab;
                MessageBox.Show(this, error.Message, "ANNA · Netzwerkübertragung");
                return;
            }
            // Of the six privacy fields, only Practice, Address and Contact are required. Index 3
            // is the privacy tab.
            if (string.IsNullOrWhiteSpace(updatedSettings.Privacy.Practice) || string.IsNullOrWhiteSpace(updatedSettings.Privacy.Address) || string.IsNullOrWhiteSpace(updatedSettings.Privacy.Contact))
            {
                tabs.SelectedIndex = 3;
                MessageBox.Show(this, "Bitte Praxis, Anschrift und Kontakt angeben.", "ANNA");
                return;
            }
            // Result, the captured hash and the code fields are updated only after Save returns. A
            // failed write therefore leaves the form's state as it was, apart from the error
            // message.
            try
            {
                (store ?? new SettingsStore()).Save(updatedSettings);
                Result = updatedSettings;
                network.Saved(updatedSettings.NetworkTransfer);
                // Updating the captured hash means a second save without new input keeps this code
                // instead of asking for it again.
                codeHash = updatedCodeHash;
                pin.Clear();
                repeat.Clear();
                codeStatus.Text = "Entsperrcode ist eingerichtet.";
                Text = "ANNA · Einstellungen gespeichert";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                MessageBox.Show(this, "Die Einstellungen konnten nicht gespeichert werden.", "ANNA");
            }
        }, true);
        save.Name = "saveSettings";
        actions.Controls.Add(save);
        // Closing does not save, so edits made after the last successful save are discarded.
        actions.Controls.Add(AnnaTheme.Button("Schließen", Close, false));
        page.Controls.Add(actions, 0, 2);
        Controls.Add(page);
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        // When there is an owner, the dialog adopts the owner's size and minimum size, each
        // limited to the working area. For example, an owner of 1920×1080 on a 1040-pixel-high
        // work area gives a dialog of 1920×1040.
        var work = Screen.FromControl(Owner ?? this).WorkingArea;
        var minimum = (Owner?.MinimumSize ?? MinimumSize);
        MinimumSize = new Size(Math.Min(minimum.Width, work.Width), Math.Min(minimum.Height, work.Height));
        var size = Owner?.Size ?? Size; Size = new Size(Math.Min(size.Width, work.Width), Math.Min(size.Height, work.Height));
    }

    /// <summary>
    /// A Win32Exception, such as when no handler is registered for the URL, is ignored.
    /// </summary>
    static void Open(string url) { try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch (Win32Exception) { } }
    /// <summary>
    /// Every text field is borderless, white and limited to 4000 characters unless the caller
    /// changes it afterwards.
    /// </summary>
    internal static TextBox Entry(string value, string name) => new() { Name=name, Text = value, BorderStyle = BorderStyle.None, BackColor = Color.White, MaxLength=4000 };
    /// <summary>
    /// Creates the top-docked, auto-sized, single-column panel that Add fills row by row. Labels
    /// are refitted whenever the panel's size changes.
    /// </summary>
    static TableLayoutPanel Stack(TabPage parent)
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 0 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.SizeChanged += (_, _) => FitLabels(panel);
        parent.Controls.Add(panel);
        return panel;
    }

    /// <summary>
    /// Each child gets a new row with the requested absolute height, and the height is stored in
    /// the child's Tag. FitLabels later uses that value as a floor.
    /// </summary>
    static void Add(TableLayoutPanel parent, Control child, int height)
    {
        // The post-increment reads the index of the new row before RowCount grows.
        var row = parent.RowCount++;
        parent.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        child.Dock = DockStyle.Fill; child.Margin = new Padding(0, 0, 0, 12); child.Tag = height;
        parent.Controls.Add(child, 0, row);
        FitLabels(parent);
    }

    /// <summary>
    /// The panel's own Tag is used as a re-entrancy flag. Changing row heights resizes the
    /// auto-sized panel and raises SizeChanged again, which would otherwise call this method
    /// recursively.
    /// </summary>
    static void FitLabels(TableLayoutPanel parent)
    {
        // Below 200 pixels of width, the panel is probably not laid out yet, so measuring would
        // give misleadingly tall rows.
        if (parent.Tag is true || parent.Width < 200) return;
        parent.Tag = true;
        try
        {
            foreach (var label in parent.Controls.OfType<Label>())
            {
                const int minimumWidth = 50;
                // The text is wrapped at the panel's client width minus 8, with a floor of 50
                // pixels so the measurement width stays positive.
                var measured = TextRenderer.MeasureText(label.Text, label.Font,
                    new Size(Math.Max(minimumWidth, parent.ClientSize.Width - 8), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
                // For a label added with height 34 whose wrapped text measures 60 pixels, with a
                // 12-pixel margin, the minimum is 76. The row then grows from 34 to 76, and a row
                // never shrinks below its Add height.
                var minimum = measured.Height + label.Margin.Vertical + 4;
                parent.RowStyles[parent.GetRow(label)].Height = Math.Max((int)label.Tag, minimum);
            }
        }
        finally { parent.Tag = false; }
    }
}
