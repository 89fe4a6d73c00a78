/*
 * These are further preview-capture checks for the question editor, the patient identity dialog,
 * the anamnesis archive and the questionnaire's closing and measurement pages. The editor and
 * archive checks work in a fresh GUID-named folder under the temp path and delete it at the end;
 * if a check throws before that, the folder remains. VerifyClosingChoices and
 * VerifyMeasurementEntry act on a MainForm passed in that must already show the page they test,
 * and they leave it on whatever page they end on. Failures throw InvalidOperationException and
 * snapshots go to the given directory.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace ANNA;

internal static partial class PreviewCapture
{
    /// <summary>
    /// Adds a question through the editor UI, sets its type and three options, and saves. It then
    /// reads the store back to confirm the question persisted while the editor stays open.
    /// </summary>
    private static void VerifyQuestionEditor(string directory)
    {
        // The N format gives 32 hex digits without dashes, so each run gets its own store folder.
        var root = Path.Combine(Path.GetTempPath(), "ANNA-editor-check-" + Guid.NewGuid().ToString("N"));
        var store = new QuestionnaireStore(root);
        using (var editor = new QuestionnaireEditor(store))
        {
            editor.Show(); Application.DoEvents();
            var list = (DataGridView)editor.Controls.Find("questionList", true).Single();
            // The row count is taken before adding, so the add must grow the list by exactly one
            // row.
            var rows = list.RowCount;
            ((Button)editor.Controls.Find("addQuestion", true).Single()).PerformClick();
            Application.DoEvents();
            ((TextBox)editor.Controls.Find("questionTextEditor", true).Single()).Text = "Wie stark sind Ihre Beschwerden?";
            ((ComboBox)editor.Controls.Find("questionTypeEditor", true).Single()).SelectedIndex = 2;
            ((TextBox)editor.Controls.Find("questionOptionsEditor", true).Single()).Text = "Leicht\r\nMittel\r\nStark";
            ((Button)editor.Controls.Find("saveTemplate", true).Single()).PerformClick();
            Application.DoEvents();
            // Reads back through the store rather than the editor, so the check sees what was
            // actually written.
            var loaded = store.Load(false);
            // Single throws if the question text was saved zero times or more than once.
            var added = loaded.Nodes.Single(q => q.Text == "Wie stark sind Ihre Beschwerden?");
            if (list.RowCount != rows + 1 || added.Kind != "auswahl"
                || loaded.FieldsFor(added.Id).Length != 3 || !editor.Visible)
                throw new InvalidOperationException("Question editor add/type/save must persist without closing.");
            // Every text box in the editor, at any depth, must be borderless.
            foreach (var input in Descendants(editor).OfType<TextBox>())
                if (input.BorderStyle != BorderStyle.None)
                    throw new InvalidOperationException("Editor input border remains.");
            using var image = new Bitmap(editor.Width, editor.Height);
            editor.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(Path.Combine(directory, "questionnaire-editor.png"));
            editor.Close();
        }
        // Deletes the folder recursively; this is reached only when every check above passed.
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Clicks accept on an empty patient dialog, then fills one required field at a time. Each time
    /// the validation message must name the next missing field, in the order first name, last name,
    /// birth date and sex.
    /// </summary>
    private static void VerifyRequiredIdentity(MainForm form, string directory)
    {
        using var dialog = new PatientDialog();
        // Clicks accept and pumps messages so the validation label is updated before it is read.
        void Next()
        {
            ((Button)dialog.Controls.Find("acceptPatient", true).Single()).PerformClick();
            Application.DoEvents();
        }

        string Error() => ((Label)dialog.Controls.Find("patientValidation", true).Single()).Text;
        dialog.Show();
        Application.DoEvents();
        Next();
        if (!Error().Contains("Vornamen")) throw new InvalidOperationException("Patient first name required.");
        ((TextBox)dialog.Controls.Find("patientFirstName", true).Single()).Text = "Erika";
        Next();
        if (!Error().Contains("Nachnamen")) throw new InvalidOperationException("Patient last name required.");
        ((TextBox)dialog.Controls.Find("patientLastName", true).Single()).Text = "Beispiel";
        Next();
        if (!Error().Contains("Geburtsdatum")) throw new InvalidOperationException("Patient birth date required.");
        ((TextBox)dialog.Controls.Find("patientBirthDate", true).Single()).Text = "12.03.1980";
        Next();
        if (!Error().Contains("Geschlecht")) throw new InvalidOperationException("Patient sex required.");
        var sex = (ComboBox)dialog.Controls.Find("patientSex", true).Single();
        // The list must be exactly the Bitte auswählen prompt followed by four options in this
        // order. Cast<string> throws if any item is not a string.
        if (!sex.Items.Cast<string>().SequenceEqual(["Bitte auswählen", "männlich", "weiblich", "divers", "unbestimmt"]))
            throw new InvalidOperationException("Patient sex options missing.");
        sex.SelectedItem = "divers";
        // The snapshot is taken with all fields filled, before the final accept closes the dialog.
        using (var image = new Bitmap(dialog.Width, dialog.Height))
        {
            dialog.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(Path.Combine(directory, "patient-dialog.png"));
        }
        Next();
        // The null-conditional covers a dialog that produced no Patient, which then fails the
        // check.
        if (dialog.Patient?.Sex != "divers" || dialog.DialogResult != DialogResult.OK)
            throw new InvalidOperationException("Valid patient not accepted.");
    }

    /// <summary>Checks that pending questionnaire input is archived and that the archive groups anamneses by patient.</summary>
    private static void VerifyArchiveAndDrafts(string directory)
    {
        var root = Path.Combine(Path.GetTempPath(), "ANNA-archive-ui-" + Guid.NewGuid().ToString("N"));
        var archive = new AnamnesisArchive(root);
        var patient = new FormPatient("Erika", "Beispiel", "12.03.1980", "weiblich");
        // The questionnaire gets its patient from PatientProvider. Start must land on the question
        // with Id 3 with no formFirstName field, so identity is not asked again, and the session
        // must hold the same patient object.
        using (var questionnaire = new NewPatientQuestionnaire { PatientProvider = () => patient, Size = new Size(900, 700) })
        {
            questionnaire.CreateControl(); questionnaire.Start();
            if (questionnaire.Session is null || questionnaire.Session.Current?.Id != 3
                || questionnaire.Controls.Find("formFirstName", true).Length != 0
                || questionnaire.Session.Patient != patient)
                throw new InvalidOperationException("Questionnaire must start with shared patient context and no repeated identity page.");
            ((NumericUpDown)questionnaire.Controls.Find("formHeight", true).Single()).Value = 178.5m;
            var pending = questionnaire.ArchiveRecord();
            if (pending is null || !pending.Report.Contains("Noch nicht abgeschlossene Antwort") || !pending.Report.Contains("178,5"))
                throw new InvalidOperationException("Pending input missing from archive snapshot.");
            archive.Save(pending);
            // A second record is derived from the first with a new Id, Complete set and a report
            // that starts with the same patient heading. This gives the archive two anamneses for
            // one patient.
            archive.Save(pending with { Id = Guid.NewGuid(), Complete = true, Report = AnamnesisRecord.PatientHeading(patient) + "\r\nZweite fiktive Anamnese: kein Fieber." });
        }
        using (var listForm = new AnamnesisArchiveForm(archive, null))
        {
            listForm.Show();
            Application.DoEvents();
            var tree = (TreeView)listForm.Controls.Find("archivePatients", true).Single();
            // The tree must show one patient node with two child entries.
            if (tree.Nodes.Count != 1 || tree.Nodes[0].Nodes.Count != 2)
                throw new InvalidOperationException("Archive must group several anamneses under one patient.");
            tree.Nodes[0].Expand();
            // Selecting the first child must load its report, which contains the patient's last
            // name.
            tree.SelectedNode = tree.Nodes[0].Nodes[0];
            Application.DoEvents();
            if (!listForm.Controls.Find("archiveReport", true).Single().Text.Contains("Beispiel"))
                throw new InvalidOperationException("Stored anamnesis cannot be reopened.");
            using var image = new Bitmap(listForm.Width, listForm.Height);
            listForm.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(Path.Combine(directory, "anamnesis-archive.png"));
            listForm.Close();
        }
        Directory.Delete(root, true);
    }

    /// <summary>
    /// Expects the form on the closing-choices page with no radio button preselected. It picks
    /// additional services and no internet, moves to the privacy page where no consent box may be
    /// checked, then presses Next with no consent given so the warning must appear.
    /// </summary>
    private static void VerifyClosingChoices(MainForm form)
    {
        var questionnaire = (NewPatientQuestionnaire)form.Controls.Find("newPatientQuestionnaire", true).Single();
        if (((RadioButton)form.Controls.Find("formInsuredOnly", true).Single()).Checked ||
            ((RadioButton)form.Controls.Find("formAdditionalServices", true).Single()).Checked ||
            ((RadioButton)form.Controls.Find("formInternetYes", true).Single()).Checked ||
            ((RadioButton)form.Controls.Find("formInternetNo", true).Single()).Checked)
            throw new InvalidOperationException("Closing choices must not be preselected.");
        ((RadioButton)form.Controls.Find("formAdditionalServices", true).Single()).Checked = true;
        ((RadioButton)form.Controls.Find("formInternetNo", true).Single()).Checked = true;
        ((Button)form.Controls.Find("formNext", true).Single()).PerformClick();
        Application.DoEvents();
        if (form.Controls.Find("privacyInformation", true).Length != 1
            || Descendants(form).OfType<CheckBox>().Any(c => c.Name.StartsWith("consent") && c.Checked))
            throw new InvalidOperationException("Privacy page missing or consent preselected.");
        var acknowledged = false;
        // The same modal-loop timer pattern as in the startup checks acknowledges the warning from
        // inside Next.
        using var timer = new System.Windows.Forms.Timer { Interval = 80 };
        timer.Tick += (_, _) =>
        {
            var warning = Application.OpenForms.OfType<ConsentWarningDialog>().SingleOrDefault();
            if (warning is null) return;
            timer.Stop(); acknowledged = true;
            ((Button)warning.Controls.Find("acknowledgeConsentWarning", true).Single()).PerformClick();
        };
        timer.Start();
        ((Button)form.Controls.Find("formNext", true).Single()).PerformClick();
        Application.DoEvents();
        // Acknowledging must set MissingChoicesReviewed while leaving every consent choice false.
        if (!acknowledged || questionnaire.Session.Consent?.MissingChoicesReviewed != true || questionnaire.Session.Consent.Choices.Any(c => c))
            throw new InvalidOperationException("Missing consents must be acknowledged without granting consent.");
        // The questionnaire must be complete, Preferences must equal AdditionalInformation with
        // internet false, and the report must state that internet use is no.
        if (!questionnaire.IsComplete || questionnaire.Session.Preferences != new PracticePreferences(HealthServiceChoice.AdditionalInformation, false)
            || !((SummaryView)form.Controls.Find("formReport", true).Single()).Text.Contains("Internetnutzung: Nein"))
            throw new InvalidOperationException("Closing choices were lost before the report.");
        ((Button)form.Controls.Find("confirmQuestionnaire", true).Single()).PerformClick(); Application.DoEvents();
        ((Button)form.Controls.Find("formBack", true).Single()).PerformClick(); Application.DoEvents();
        ((Button)form.Controls.Find("formBack", true).Single()).PerformClick(); Application.DoEvents();
        // After confirming and going back twice, confirmation must be withdrawn while the
        // additional-services choice is still selected.
        if (questionnaire.Session.PatientConfirmed || !((RadioButton)form.Controls.Find("formAdditionalServices", true).Single()).Checked)
            throw new InvalidOperationException("Closing choices/back/confirmation do not retain their expected states.");
    }

    /// <summary>
    /// The height flag selects the target: height uses formHeight and answer key 3, weight uses
    /// formWeight and key 6.
    /// </summary>
    private static void VerifyMeasurementEntry(MainForm form, bool height)
    {
        var questionnaire = (NewPatientQuestionnaire)form.Controls.Find("newPatientQuestionnaire", true).Single();
        var box = (NumericUpDown)form.Controls.Find(height ? "formHeight" : "formWeight", true).Single();
        var slider = (TrackBar)form.Controls.Find("formMeasurementSlider", true).Single();
        // The default values shown on the page must not be stored as answers before Next.
        if (questionnaire.Session.Answers.ContainsKey(height ? 3 : 6))
            throw new InvalidOperationException("Default measurements must not be stored before Next.");
        // The slider works in tenths: 1800 must show 180.0 cm in the box and 850 must show 85.0
        // kg.
        slider.Value = height ? 1800 : 850;
        if (box.Value != slider.Value / 10m)
            throw new InvalidOperationException("Slider does not update numerical entry.");
        // A typed fractional value then replaces the slider value. After Next the stored text uses
        // a decimal comma and unit, such as 178,5 cm.
        box.Value = height ? 178.5m : 82.5m;
        ((Button)form.Controls.Find("formNext", true).Single()).PerformClick(); Application.DoEvents();
        if (questionnaire.Session.AnswerText(height ? 3 : 6) != (height ? "178,5 cm" : "82,5 kg"))
            throw new InvalidOperationException("Typed fractional measurement was lost.");
        ((Button)form.Controls.Find("formBack", true).Single()).PerformClick(); Application.DoEvents();
        // The box is looked up again after Back in case the page was rebuilt.
        box = (NumericUpDown)form.Controls.Find(height ? "formHeight" : "formWeight", true).Single();
        if (box.Value != (height ? 178.5m : 82.5m)) throw new InvalidOperationException("Back did not restore the entered measurement.");
    }
}
