/*
 * These are UI self-checks for the preview capture. Each method builds real WinForms forms and
 * dialogs, shows them and pumps the message loop with Application.DoEvents. It then drives
 * controls by name through Controls.Find and throws InvalidOperationException at the first
 * expectation that fails. Lookups use Single(), so a control name that is missing or appears twice
 * also throws. The forms run in design mode and use preview hooks such as ShowPreview, PreviewLock
 * and PreviewAbortAsync to reach a state without a real session. PNG snapshots are saved into the
 * given directory along the way.
 */
using System.Linq;
using System.Runtime.InteropServices;

namespace ANNA;

internal static partial class PreviewCapture
{
    /// <summary>
    /// Checks four things: the anamnesis-kind dialog at two client sizes, that starting from each
    /// preview state locks away practice controls, that the free-text other-complaints entry
    /// survives archiving and Next/Back, and that a settings checkbox defaults to on.
    /// </summary>
    private static void VerifyAnamnesisSelectionAndComplaints(string directory)
    {
        // Layout is checked at a wider and a narrower client area. For each size, every
        // AnamnesisKind value is chosen once in its own dialog.
        foreach (var size in new[] { new Size(790, 470), new Size(620, 430) })
        {
            foreach (var expected in Enum.GetValues<AnamnesisKind>())
            {
                // A new dialog is built for each value because the click below sets DialogResult
                // and Selection on it.
                using var dialog = new AnamnesisKindDialog { ClientSize = size };
                dialog.Show(); Application.DoEvents();
                var buttons = Descendants(dialog).OfType<Button>().ToArray();
                // Exactly three buttons are expected in the whole dialog, so any extra button of
                // any kind would also fail this check.
                if (buttons.Length != 3 || dialog.Icon is null)
                    throw new InvalidOperationException("Three anamnesis choices or program icon missing.");
                foreach (var label in Descendants(dialog).OfType<Label>())
                {
                    // Measures the text with word wrap at the label width minus 8 pixels of slack
                    // and unbounded height. For example, a 300-pixel label is measured at 292. If
                    // the wrapped height exceeds the label height, the title would be cut off.
                    var height = TextRenderer.MeasureText(label.Text, label.Font,
                        new(label.Width - 8, int.MaxValue), TextFormatFlags.WordBreak).Height;
                    if (height > label.Height) throw new InvalidOperationException("Anamnesis selection title clipped.");
                }
                // Each button's bounds are mapped to screen coordinates and back into dialog
                // client coordinates, so the containment test holds however deeply the button is
                // nested in panels.
                foreach (var button in buttons)
                    if (!dialog.ClientRectangle.Contains(dialog.RectangleToClient(button.RectangleToScreen(button.ClientRectangle))))
                        throw new InvalidOperationException("Anamnesis selection clipped.");
                // Only the NewPatientForm pass saves a snapshot, giving one file per size named by
                // width, such as anamnesis-choice-790.png.
                if (expected == AnamnesisKind.NewPatientForm)
                {
                    using var image = new Bitmap(dialog.Width, dialog.Height);
                    dialog.DrawToBitmap(image, new(Point.Empty, image.Size));
                    image.Save(Path.Combine(directory, "anamnesis-choice-" + size.Width + ".png"));
                }
                ((Button)dialog.Controls.Find("chooseAnamnesis" + expected, true).Single()).PerformClick();
                // The button name is built from the enum name, so each value needs a button called
                // chooseAnamnesis plus that name. The click must leave the dialog with OK and the
                // matching Selection.
                if (dialog.DialogResult != DialogResult.OK || dialog.Selection != expected)
                    throw new InvalidOperationException("Anamnesis choice not applied.");
            }
        }

        // Each state is started without locking first. Afterwards the patient panel and settings
        // button must be hidden and the lock button must show the unlock caption, which means the
        // form locked itself.
        foreach (var state in new[] { "welcome", "newpatient", "guided" })
        {
            using var form = new MainForm(designMode: true) { ClientSize = new Size(1220, 820) };
            form.Show(); form.ShowPreview(state); Application.DoEvents();
            // A ComboBox named interviewMode must no longer exist anywhere in the form.
            if (Descendants(form).OfType<ComboBox>().Any(c => c.Name == "interviewMode"))
                throw new InvalidOperationException("Obsolete mode list remains.");
            bool started;
            // The welcome state starts through the form's patient-preparation path and uses its
            // result. The questionnaire states start through the questionnaire and read HasStarted
            // instead.
            if (state == "welcome")
            {
                // The task is pumped with DoEvents rather than blocked on, because a continuation
                // that resumes on the UI thread could otherwise never run. Unlike Pump below, this
                // wait has no timeout.
                var preparation = form.PreviewPreparePatientStartAsync();
                while (!preparation.IsCompleted) Application.DoEvents();
                // GetResult returns the flag and rethrows any exception from the task without an
                // AggregateException wrapper.
                started = preparation.GetAwaiter().GetResult();
            }
            else
            {
                var questionnaire = (NewPatientQuestionnaire)form.Controls.Find("newPatientQuestionnaire", true).Single();
                var start = questionnaire.RequestStartAsync();
                while (!start.IsCompleted) Application.DoEvents();
                // This call only surfaces exceptions from the start task; the started state is
                // read from HasStarted.
                start.GetAwaiter().GetResult();
                started = questionnaire.HasStarted;
            }
            if (!started
                || form.Controls.Find("patientPanel", true).Single().Visible
                || form.Controls.Find("openSettings", true).Single().Visible
                || form.Controls.Find("lockTablet", true).Single().Text != "Entsperren")
                throw new InvalidOperationException("Start without manual locking must automatically hide practice functions in all modes.");
            form.PreviewLock(false);
            form.Close();
        }

        // Fills the free-text other-complaints box on the neck-options page. It must show up in an
        // archive snapshot at once, before any Next, and must survive Next followed by Back.
        using (var complaints = new MainForm(designMode: true) { ClientSize = new Size(1220, 820) })
        {
            complaints.Show();
            complaints.ShowPreview("form-hals-options");
            Application.DoEvents();
            var other = (TextBox)complaints.Controls.Find("otherComplaints", true).Single();
            // The field must carry the accessible name Sonstiges: and be drawn without a border.
            if (other.AccessibleName != "Sonstiges:" || other.BorderStyle != BorderStyle.None)
                throw new InvalidOperationException("Other complaint input missing or bordered.");
            other.Text = "Druckgefühl am Hals";
            var questionnaire = (NewPatientQuestionnaire)complaints.Controls.Find("newPatientQuestionnaire", true).Single();
            if (!questionnaire.ArchiveRecord()!.Report.Contains("Druckgefühl am Hals"))
                throw new InvalidOperationException("Other complaint draft not archived.");
            ((Button)complaints.Controls.Find("formNext", true).Single()).PerformClick(); Application.DoEvents();
            ((Button)complaints.Controls.Find("formBack", true).Single()).PerformClick(); Application.DoEvents();
            // The box is looked up again after navigation in case Next/Back rebuilt the page,
            // which would leave the earlier reference stale. The session summary must list the
            // text after the Sonstiges label.
            if (((TextBox)complaints.Controls.Find("otherComplaints", true).Single()).Text != "Druckgefühl am Hals"
                || !questionnaire.Session!.Summary().Contains("Sonstiges: Druckgefühl am Hals"))
                throw new InvalidOperationException("Other complaint lost on Next/Back or from summary.");
            using var image = new Bitmap(complaints.Width, complaints.Height);
            complaints.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(Path.Combine(directory, "other-complaints.png"));
            complaints.Close();
        }

        using var settings = new SettingsForm(new AnnaSettings(), null);
        settings.Show(); Application.DoEvents();
        // The third tab is selected before the lookup.
        Descendants(settings).OfType<TabControl>().Single().SelectedIndex = 2;
        Application.DoEvents();
        // For a fresh AnnaSettings the control must exist, be a CheckBox and be checked; a missing
        // control or another type fails the pattern match.
        if (settings.Controls.Find("includeUnremarkableFindings", true).Single() is not CheckBox { Checked: true })
            throw new InvalidOperationException("Normal findings must default to on.");
        settings.Close();
    }

    /// <summary>Checks startup order, interview abort, the missing-consent warning and the readable licence fields.</summary>
    private static void VerifyStartupAbortAndConsent(string directory)
    {
        // Pumps messages until the task finishes or three seconds pass, sleeping 2 ms per round so
        // the wait does not spin the CPU. On timeout it throws; otherwise GetResult rethrows any
        // failure from the task.
        static void Pump(Task task)
        {
            var deadline = DateTime.UtcNow.AddSeconds(3);
            while (!task.IsCompleted && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(2); }
            if (!task.IsCompleted) throw new InvalidOperationException("UI check timed out.");
            task.GetAwaiter().GetResult();
        }

        using (var form = new MainForm(designMode: true))
        {
            form.Show();
            // The check and offer delegates return tasks that this method completes by hand, so it
            // can inspect the form while each step is pending. RunContinuationsAsynchronously
            // stops SetResult from running the form's continuation inline inside this method.
            var updateChecked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var updateOffered = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            // Each delegate appends its name here, which records the order of the calls.
            var order = new List<string>();
            var startup = form.RunStartupAsync(() => { order.Add("check"); return updateChecked.Task; },
                () => { order.Add("offer"); return updateOffered.Task; }, () => order.Add("patient"));
            // Right after the call only the check has run, so the count is 1, and the new-patient
            // button must stay disabled while the check is pending.
            if (order.Count != 1 || form.Controls.Find("newPatient", true).Single().Enabled)
                throw new InvalidOperationException("Patient controls available before startup update check.");
            updateChecked.SetResult();
            // Waits up to three seconds for the offer delegate to be called once the check has
            // completed.
            var offerWait = DateTime.UtcNow.AddSeconds(3);
            while (order.Count < 2 && DateTime.UtcNow < offerWait) Application.DoEvents();
            if (!order.SequenceEqual(["check", "offer"]))
                throw new InvalidOperationException("Patient capture started before update offer completed.");
            updateOffered.SetResult();
            Pump(startup);
            if (!order.SequenceEqual(["check", "offer", "patient"]))
                throw new InvalidOperationException("Startup order differs from check, offer, patient.");
            // The header must hold exactly one chooseAnamnesisKind control and one annaHeaderLogo,
            // and no VoiceMark at all.
            if (form.Controls.Find("chooseAnamnesisKind", true).Length != 1
                || Descendants(form).OfType<VoiceMark>().Any() || form.Controls.Find("annaHeaderLogo", true).Length != 1)
                throw new InvalidOperationException("Obsolete header controls remain or chosen logo missing.");
            form.Close();
        }

        // Runs the abort flow from a paused interview and from an active questionnaire page.
        foreach (var state in new[] { "paused", "form-hals-options" })
        {
            using var form = new MainForm(designMode: true) { ClientSize = new Size(1220, 820) };
            form.Show(); form.ShowPreview(state); Application.DoEvents();
            var abort = (Button)form.Controls.Find("abortInterview", true).Single();
            // The patient label is captured so the check can later confirm that aborting keeps the
            // same patient.
            var currentPatient = ((Label)form.Controls.Find("currentPatient", true).Single()).Text;
            if (!abort.Visible || abort.Text.ReplaceLineEndings(" ") != "Befragung abbrechen")
                throw new InvalidOperationException("Abort access missing for unlocked active interview.");
            // While locked, the abort button must be hidden and an abort request must leave the
            // session alone. In the questionnaire state, HasStarted must still be true after
            // unlocking.
            form.PreviewLock(true);
            if (abort.Visible) throw new InvalidOperationException("Abort visible in patient mode.");
            Pump(form.PreviewAbortAsync());
            form.PreviewLock(false);
            if (state == "form-hals-options" && !((NewPatientQuestionnaire)form.Controls.Find("newPatientQuestionnaire", true).Single()).HasStarted)
                throw new InvalidOperationException("Locked abort changed the session.");
            // Unlocked, the same abort must clear SessionForChecks, stop the questionnaire and
            // hide the button, while the patient label stays unchanged.
            Pump(form.PreviewAbortAsync()); Application.DoEvents();
            if (abort.Visible || form.SessionForChecks is not null || ((NewPatientQuestionnaire)form.Controls.Find("newPatientQuestionnaire", true).Single()).HasStarted
                || ((Label)form.Controls.Find("currentPatient", true).Single()).Text != currentPatient)
                throw new InvalidOperationException("Abort did not reset the interview while retaining the patient.");
            form.Close();
        }

        // PerformClick on Next below does not return until the modal consent warning closes. A
        // WinForms timer ticks on the same UI thread inside that modal loop, finds the dialog,
        // checks it and clicks its acknowledge button.
        using (var form = new MainForm(designMode: true) { ClientSize = new Size(1220, 900) })
        {
            form.Show(); form.ShowPreview("form-privacy"); Application.DoEvents();
            ((CheckBox)form.Controls.Find("consent0", true).Single()).Checked = true;
            var acknowledged = false;
            using var timer = new System.Windows.Forms.Timer { Interval = 80 };
            timer.Tick += (_, _) =>
            {
                var dialog = Application.OpenForms.OfType<ConsentWarningDialog>().SingleOrDefault();
                if (dialog is null) return;
                // The timer is stopped first so that later ticks cannot act on the dialog again.
                timer.Stop();
                var warning = (Label)dialog.Controls.Find("consentWarningText", true).Single();
                // The warning must mention Hausarztwechsel, be drawn in Firebrick and be shown
                // modally.
                if (!warning.Text.Contains("Hausarztwechsel") || warning.ForeColor != Color.Firebrick || !dialog.Modal)
                    throw new InvalidOperationException("Consent warning must be modal and red.");
                var measurement = TextRenderer.MeasureText(warning.Text, warning.Font, new(warning.Width, int.MaxValue), TextFormatFlags.WordBreak);
                if (measurement.Height > warning.Height) throw new InvalidOperationException("Consent warning text is clipped.");
                using var image = new Bitmap(dialog.Width, dialog.Height);
                dialog.DrawToBitmap(image, new(Point.Empty, image.Size));
                image.Save(Path.Combine(directory, "missing-consents.png"));
                // The flag is set before the click, because the click closes the dialog and lets
                // the outer PerformClick return.
                acknowledged = true;
                ((Button)dialog.Controls.Find("acknowledgeConsentWarning", true).Single()).PerformClick();
            };
            timer.Start();
            ((Button)form.Controls.Find("formNext", true).Single()).PerformClick();
            // If no warning appeared, Next returns without blocking and the flag stays false.
            if (!acknowledged) throw new InvalidOperationException("Missing consent warning was not acknowledged.");
            var questionnaire = (NewPatientQuestionnaire)form.Controls.Find("newPatientQuestionnaire", true).Single();
            var consent = questionnaire.Session.Consent;
            // Only the first of four consent boxes was ticked, so Choices must read true, false,
            // false, false. The summary must also not contain ANNA.
            if (consent is null || !consent.MissingChoicesReviewed || !consent.Choices.SequenceEqual([true, false, false, false])
                || questionnaire.Session.Summary().Contains("ANNA"))
                throw new InvalidOperationException("Partial consent choices or software-free report incorrect.");
            form.Close();
        }

        // In both settings and the setup wizard the licence must show as plain text: no system
        // password character, PasswordChar set to '\0', and the given value unchanged.
        using (var settings = new SettingsForm(new AnnaSettings { License = "ANNA-TEST" }, null))
        {
            settings.Show();
            var field = (TextBox)settings.Controls.Find("sytezoLicense", true).Single();
            if (field.UseSystemPasswordChar || field.PasswordChar != 0 || field.Text != "ANNA-TEST")
                throw new InvalidOperationException("License must be readable in settings.");
            settings.Close();
        }
        using (var wizard = new SetupWizard(new AnnaSettings { License = "ANNA-TEST" }))
        {
            wizard.Show();
            var field = (TextBox)wizard.Controls.Find("setupLicense", true).Single();
            if (field.UseSystemPasswordChar || field.PasswordChar != 0 || field.Text != "ANNA-TEST")
                throw new InvalidOperationException("License must be readable in setup.");
            wizard.Close();
        }
    }
}
