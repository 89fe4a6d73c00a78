/*
 * Builds the full preview set. For each window size and preview state it creates a design-mode
 * MainForm, settles layout, asserts placement, colours, captions and text fit, waits briefly to
 * confirm the avatar keeps animating, and saves a screenshot named after state and size. Any
 * failed assertion throws InvalidOperationException and ends the run, so ui-checks.json is written
 * only when everything passed. After the loop, Save calls the specialised Verify methods in a
 * fixed order and then screenshots the generated instruction catalogue and every settings tab.
 * Descendants walks the control tree for all of these checks.
 */
using System.Drawing.Imaging;
using System.Linq;
using System.Text.Json;

namespace ANNA;

/// <summary>Creates deterministic UI previews without a microphone or a Gemini connection.</summary>
internal static partial class PreviewCapture
{
    public static void Save(string directory)
    {
        Directory.CreateDirectory(directory);
        var checks = new List<object>();
        // Three sizes, with the largest used only for the eight states listed below, giving 36 +
        // 36 + 8 = 80 screenshots.
        foreach (var size in new[] { new Size(1220, 820), new Size(1000, 740), new Size(1830, 1230) })
        {
            foreach (var state in new[] { "welcome", "speaking", "listening", "processing", "thinking", "paused", "complete", "review", "error", "handoff", "long", "awake", "blink", "mouth-open", "mouth-closed", "newpatient", "newpatient-review", "form-start", "form-yesno", "form-medication", "form-selection", "form-validation", "guided", "guided-review", "form-height", "form-weight", "form-hals", "form-hals-options", "form-closing", "form-privacy", "form-family", "form-family-options", "form-operations", "form-medication-plan", "form-mental-health", "form-mental-health-options" })
            {
                if (size.Width == 1830 && state is not ("welcome" or "guided" or "form-start" or "newpatient" or "newpatient-review" or "form-selection" or "form-hals" or "form-closing"))
                    continue;
                // A new form for each state and size, disposed at the end of the pass. ShowPreview
                // sets the named state, and PerformLayout plus DoEvents let layout and painting
                // settle before anything is measured.
                using var form = new MainForm(designMode: true) { ClientSize = size };
                form.Show();
                form.ShowPreview(state);
                form.PerformLayout();
                Application.DoEvents();
                var abort = (Button)form.Controls.Find("abortInterview", true).Single();
                // These buttons must be absent from the control tree altogether, not merely
                // hidden.
                foreach (var removed in new[] { "saveInterview", "saveQuestionnaire", "newQuestionnaire" })
                    if (form.Controls.Find(removed, true).Length != 0)
                        throw new InvalidOperationException("Removed anamnesis button remains: " + removed);
                if (form.Controls.Find("copyInterview", true).Single().Text != "Kopieren")
                    throw new InvalidOperationException("Voice copy caption incorrect.");
                if (state == "welcome" && form.Controls.Find("patientConversation", true).Single().Controls.OfType<Label>().Any(l => l.Text.Contains("sprachgeführt")))
                    throw new InvalidOperationException("Removed voice mode heading remains.");
                var currentPatient = (Label)form.Controls.Find("currentPatient", true).Single();
                var kind = form.Controls.Find("chooseAnamnesisKind", true).Single();
                var about = form.Controls.Find("openAbout", true).Single();
                // When the anamnesis-kind chooser is shown, it must share Info's parent and end no
                // further right than Info's left edge.
                if (kind.Visible && (!about.Visible || kind.Right > about.Left || kind.Parent != about.Parent))
                    throw new InvalidOperationException("Anamnesis selection must sit immediately left of Info.");
                var lockSpeech = (Button)form.Controls.Find("lockSpeech", true).Single();
                var start = form.Controls.Find("startInterview", true).Single();
                // When the speech lock is visible, it must be Firebrick, share the start button's
                // parent and begin at or right of its right edge.
                if (lockSpeech.Visible && (lockSpeech.BackColor != Color.Firebrick || lockSpeech.Parent != start.Parent || lockSpeech.Left < start.Right))
                    throw new InvalidOperationException("Red speech lock must follow start.");
                // SingleOrDefault is used because this button need not exist in every state; the
                // checks run only when it is present and visible.
                var lockForm = form.Controls.Find("lockQuestionnaire", true).SingleOrDefault();
                if (lockForm?.Visible == true)
                {
                    var formStart = form.Controls.Find("beginQuestionnaire", true).Single();
                    if (lockForm.BackColor != Color.Firebrick || lockForm.Parent != formStart.Parent || lockForm.Left < formStart.Right || lockForm.Top != formStart.Top)
                        throw new InvalidOperationException("Red questionnaire lock must sit beside start.");
                }
                // Measures the wrapped text at the label width minus 8 pixels. A result taller
                // than the label means lines are cut off.
                var patientHeight = TextRenderer.MeasureText(currentPatient.Text, currentPatient.Font, new(currentPatient.Width - 8, int.MaxValue), TextFormatFlags.WordBreak).Height;
                if (patientHeight > currentPatient.Height)
                    throw new InvalidOperationException("Patient details clipped: " + size);
                var avatar = (AnnaAvatar)form.Controls.Find("annaAvatar", true).Single();
                // When visible, Abort must be white on Firebrick, sit in the avatar's container
                // and start no higher than the avatar's bottom edge.
                if (abort.Visible && (abort.Parent != avatar.Parent || abort.Top < avatar.Bottom || abort.BackColor != Color.Firebrick || abort.ForeColor != Color.White))
                    throw new InvalidOperationException("Abort button must be red and below ANNA.");
                // Questionnaire states are the four named ones plus every state that starts with
                // "form-".
                var expectsForm = state is "newpatient" or "newpatient-review" or "guided" or "guided-review" || state.StartsWith("form-", StringComparison.Ordinal);
                if (state is "newpatient-review" or "guided-review")
                {
                    // The result view must hold the tab-separated header in its plain text and an
                    // RTF table row definition (\trowd) in its RTF.
                    if (form.Controls.Find("formReport", true).Single() is not SummaryView report || !report.Text.Contains("Bereich\tAngaben") || report.Rtf?.Contains(@"\trowd") != true)
                        throw new InvalidOperationException("Questionnaire result must render a real table.");
                }
                // The frame counter must grow within 110 ms of pumped messages, and the timer must
                // still be running, in every state.
                var firstFrames = avatar.AnimationFrames;
                var until = DateTime.UtcNow.AddMilliseconds(110);
                while (DateTime.UtcNow < until) { Application.DoEvents(); Thread.Sleep(5); }
                if (!avatar.Visible || !avatar.AnimationRunning || avatar.AnimationFrames <= firstFrames)
                    throw new InvalidOperationException("ANNA animation must continue in state: " + state);
                if (avatar.Thinking != (state is "processing" or "thinking"))
                    throw new InvalidOperationException("Thought bubble must only appear while processing: " + state);
                // Lips stay at 0 everywhere except mouth-open, which needs at least 0.9;
                // mouth-closed is therefore checked like any other state.
                if ((state != "mouth-open" && avatar.MouthOpening != 0f) || (state == "mouth-open" && avatar.MouthOpening < 0.9))
                    throw new InvalidOperationException("Mouth must remain closed outside actual/simulated audio playback: " + state);
                if (expectsForm)
                {
                    var questionnaire = (NewPatientQuestionnaire)form.Controls.Find("newPatientQuestionnaire", true).Single();
                    // In form mode the questionnaire and the avatar are shown, while the
                    // microphone indicator and the four speech buttons are hidden.
                    if (!questionnaire.Visible || !avatar.Visible || form.Controls.Find("microphoneIndicator", true).Single().Visible)
                        throw new InvalidOperationException("Form mode must show ANNA on the left without a microphone: " + state);
                    foreach (var removedSpeechButton in new[] { "startInterview", "pauseInterview", "copyInterview", "reviewInterview" })
                        if (form.Controls.Find(removedSpeechButton, true).Single().Visible)
                            throw new InvalidOperationException("Speech button shown in form mode: " + removedSpeechButton);
                    var questionLabel = (Label)form.Controls.Find("formQuestion", true).Single();
                    // Same wrapping test, with a 12-pixel width margin and an 8-pixel height
                    // margin.
                    var questionHeight = TextRenderer.MeasureText(questionLabel.Text, questionLabel.Font, new(questionLabel.Width - 12, int.MaxValue), TextFormatFlags.WordBreak).Height;
                    if (questionHeight > questionLabel.Height - 8)
                        throw new InvalidOperationException("Form question clipped: " + state);
                    foreach (var button in Descendants(questionnaire).OfType<Button>().Where(b => b.Visible))
                    {
                        // Maps each visible button's bounds through screen coordinates into
                        // questionnaire client coordinates, so nested panels do not skew the
                        // result. A button that reaches outside counts as clipped.
                        var rect = questionnaire.RectangleToClient(button.RectangleToScreen(button.ClientRectangle));
                        if (!questionnaire.ClientRectangle.Contains(rect))
                            throw new InvalidOperationException("Form navigation clipped: " + button.Text + " / " + state);
                    }
                    if (state == "form-selection" && form.Controls.Find("field3", true).Length != 1)
                        throw new InvalidOperationException("Database selection fields missing.");
                    if (state == "form-selection")
                    {
                        // field3 must be visible, at least 40 pixels high and overlapping the
                        // answer area; only overlap is checked here, not full containment.
                        var field = form.Controls.Find("field3", true).Single();
                        var area = form.Controls.Find("formAnswerArea", true).Single();
                        if (!field.Visible || field.Height < 40 || !area.ClientRectangle.IntersectsWith(area.RectangleToClient(field.RectangleToScreen(field.ClientRectangle))))
                            throw new InvalidOperationException("Database selection fields are not rendered inside the answer area.");
                        // The grid must have exactly two columns, with at least one control placed
                        // in the second.
                        var grid = (TableLayoutPanel)form.Controls.Find("formSelectionGrid", true).Single();
                        if (grid.ColumnCount != 2 || !grid.Controls.Cast<Control>().Any(c => grid.GetColumn(c) == 1))
                            throw new InvalidOperationException("Symptoms/diseases must use two columns.");
                        foreach (var option in grid.Controls.OfType<CheckBox>())
                        {
                            // Option text may use the width minus 66 pixels and the height minus
                            // 20; a taller wrapped text fails, for both the cards and the status
                            // radios.
                            var textHeight = TextRenderer.MeasureText(option.Text, option.Font, new(option.Width - 66, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter).Height;
                            if (textHeight > option.Height - 20)
                                throw new InvalidOperationException("Selection card text clipped: " + option.Text);
                        }
                        foreach (var option in form.Controls.Find("formSelectionOptions", true).Single().Controls.OfType<RadioButton>())
                        {
                            var textHeight = TextRenderer.MeasureText(option.Text, option.Font, new(option.Width - 66, int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter).Height;
                            if (textHeight > option.Height - 20)
                                throw new InvalidOperationException("Selection status text clipped: " + option.Text);
                        }
                    }
                    if (state == "form-hals")
                    {
                        // On the yes/no level of the throat question the other-complaints box must
                        // not exist; only the options level shows it.
                        if (form.Controls.Find("otherComplaints", true).Length != 0)
                            throw new InvalidOperationException("Other complaints must not be shown on the introductory Yes/No level.");
                        var help = (Label)form.Controls.Find("formQuestionHelp", true).Single();
                        // The help text must be visible, mention the example term, contain no
                        // blank line and fit when wrapped.
                        if (!help.Visible || !help.Text.Contains("Schluckbeschwerden") || help.Text.Contains("\n\n") || TextRenderer.MeasureText(help.Text, help.Font, new Size(help.Width - 8, int.MaxValue), TextFormatFlags.WordBreak).Height > help.Height)
                            throw new InvalidOperationException("Question explanatory example is missing or clipped.");
                    }
                    if (state == "form-hals-options")
                    {
                        var other = (TextBox)form.Controls.Find("otherComplaints", true).Single();
                        // The other-complaints box must be visible, at least 36 pixels high and
                        // fully inside the questionnaire.
                        if (!other.Visible || other.Height < 36 || !questionnaire.ClientRectangle.Contains(questionnaire.RectangleToClient(other.RectangleToScreen(other.ClientRectangle))))
                            throw new InvalidOperationException("Other complaints must be visible on the selection level.");
                    }
                    if (state is "form-height" or "form-weight")
                    {
                        var boxName = state == "form-height" ? "formHeight" : "formWeight";
                        var box = (NumericUpDown)form.Controls.Find(boxName, true).Single();
                        var slider = (TrackBar)form.Controls.Find("formMeasurementSlider", true).Single();
                        // Height allows 100–230 with a default of 175, and weight allows 30–300
                        // with a default of 80. The slider holds tenths, so a box value of 175
                        // needs a slider value of 1750.
                        if (box.Minimum != (state == "form-height" ? 100 : 30) || box.Maximum != (state == "form-height" ? 230 : 300) || box.Value != (state == "form-height" ? 175 : 80) || slider.Value / 10m != box.Value)
                            throw new InvalidOperationException("Measurement ranges/defaults differ from requested values.");
                    }
                    if (state == "form-start")
                    {
                        // Name and birth date must not be asked again; the patient panel must show
                        // the preview patient instead.
                        if (form.Controls.Find("formFirstName", true).Length != 0 || form.Controls.Find("formBirthDate", true).Length != 0)
                            throw new InvalidOperationException("Identity must not be requested again inside the questionnaire.");
                        if (!form.Controls.Find("currentPatient", true).Single().Text.Contains("Beispiel"))
                            throw new InvalidOperationException("Patient panel missing.");
                    }

                    // Large answer radios need a font of at least 18 points and must fit when
                    // wrapped. Yes and No must also fit on one line, while the unknown option may
                    // wrap.
                    foreach (var radio in Descendants(questionnaire).OfType<RadioButton>().Where(r => r.Visible && r.Name is "formYes" or "formNo" or "formUnknown"))
                    {
                        if (radio.Font.Size < 18 || TextRenderer.MeasureText(radio.Text, radio.Font, new(Math.Max(1, radio.Width - 66), int.MaxValue), TextFormatFlags.WordBreak | TextFormatFlags.VerticalCenter).Height > radio.Height - 20)
                            throw new InvalidOperationException("Large Yes/No answer is missing or clipped: " + radio.Text);
                        if (radio.Name != "formUnknown" && TextRenderer.MeasureText(radio.Text, radio.Font).Width > radio.Width - 66)
                            throw new InvalidOperationException("Large Yes/No word clipped horizontally.");
                    }
                }
                if (form.Controls.Find("microphoneHint", true).Length != 0)
                    throw new InvalidOperationException("Obsolete green/red hint is still present.");
                if (!expectsForm)
                {
                    // In voice mode the answer box needs a font of at least 17 points and must
                    // start below the question in screen coordinates.
                    var answer = (TextBox)form.Controls.Find("patientAnswer", true).Single();
                    var question = form.Controls.Find("CurrentQuestion", true).Single();
                    if (answer.Font.Size < 17 || answer.RectangleToScreen(answer.ClientRectangle).Top < question.RectangleToScreen(question.ClientRectangle).Bottom)
                        throw new InvalidOperationException("Patient answer must be larger and below the question.");
                    if (form.Controls.Find("patientAnswerHeading", true).Single().Text != "Ihre Antwort" || answer.Text.Contains("Zuletzt verstanden"))
                        throw new InvalidOperationException("Patient answer heading is not updated.");
                }
                // Every label found under this name is checked, with margins of 12 and 8 pixels.
                foreach (Label patientLabel in form.Controls.Find("CurrentQuestion", true).OfType<Label>())
                {
                    var textHeight = TextRenderer.MeasureText(patientLabel.Text, patientLabel.Font,
                        new Size(Math.Max(1, patientLabel.Width - 12), int.MaxValue), TextFormatFlags.WordBreak).Height;
                    if (textHeight > patientLabel.Height - 8)
                        throw new InvalidOperationException("Question clipped: " + state + " " + size);
                }
                var dialogue = form.Controls.Find("patientConversation", true).Single();
                // Only direct children of patientConversation are checked for buttons.
                if (dialogue is not null && dialogue.Controls.OfType<Button>().Any())
                    throw new InvalidOperationException("Patient view must not require any button.");
                if (state is "speaking" or "listening" or "processing" or "thinking" or "long")
                {
                    // listening and long must show the microphone as listening; speaking,
                    // processing and thinking must not.
                    var shouldListen = state is "listening" or "long";
                    var indicator = form.Controls.Find("microphoneIndicator", true).Single() as MicrophoneIndicator;
                    if (indicator is null || indicator.Listening != shouldListen)
                        throw new InvalidOperationException("Wrong microphone indication: " + state);
                    foreach (var removed in new[] { "startInterview", "copyInterview", "reviewInterview" })
                        if (form.Controls.Find(removed, true).Single().Visible)
                            throw new InvalidOperationException("Unneeded patient control shown: " + removed);
                }

                using var image = new Bitmap(form.Width, form.Height);
                form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                // Only a SingleLineActionButton is checked here, through its own CaptionFits
                // report after the form has been drawn.
                if (abort.Visible && abort is SingleLineActionButton verticalAbort && !verticalAbort.CaptionFits)
                    throw new InvalidOperationException("Abort caption clipped: " + size);
                // For example "welcome-1220x820.png".
                var fileName = $"{state}-{size.Width}x{size.Height}.png";
                image.Save(Path.Combine(directory, fileName));
                // frames counts avatar frames from the start of the 110 ms wait up to this point.
                checks.Add(new { state, size, file = fileName,
                    animating = avatar.AnimationRunning, frames = avatar.AnimationFrames - firstFrames, thinking = avatar.Thinking });
                // The deeper interactive checks run once per state, on the 1220-wide form that is
                // still open.
                if (state == "form-start" && size.Width == 1220) VerifyRequiredIdentity(form, directory);
                if (state == "form-closing" && size.Width == 1220) VerifyClosingChoices(form);
                if (state is "form-height" or "form-weight" && size.Width == 1220) VerifyMeasurementEntry(form, state == "form-height");
            }
        }
        // These suites run in this order after all screenshots; the first one to throw ends Save
        // before ui-checks.json is written.
        VerifyAnimation(directory);
        VerifyQuestionEditor(directory);
        VerifyArchiveAndDrafts(directory);
        VerifyTabletLockAndWizard(directory);
        VerifyAnamnesisSelectionAndComplaints(directory);
        VerifyStartupAbortAndConsent(directory);
        VerifyIntakeAdditions(directory);
        VerifyAutomaticArchiving();
        VerifyConversationInstructions(directory);

        // Settings seeded with the generated default catalogue and no store. The editor must list
        // 43 instructions and show the selected rule's follow-up questions, including
        // "Lymphknoten", as seven non-empty lines.
        var settings = new AnnaSettings();
        settings.ConversationInstructions = ConversationInstructionDefaults.Create();
        settings.ConversationInstructionDefaultsApplied = true;
        using (var settingsForm = new SettingsForm(settings, null))
        {
            settingsForm.Show();
            var settingsTabs = Descendants(settingsForm).OfType<TabControl>().Single();
            settingsTabs.SelectedTab = settingsTabs.TabPages.Cast<TabPage>().Single(p => p.Name == "conversationInstructionsTab");
            var list = (ListBox)settingsForm.Controls.Find("instructionList", true).Single();
            var generatedRule = list.Items.Cast<ConversationInstruction>().Single(r => r.Name == "Halsschmerzen und Schluckbeschwerden");
            list.SelectedItem = generatedRule;
            Application.DoEvents();
            if (list.Items.Count != 43 || !((TextBox)settingsForm.Controls.Find("instructionQuestions", true).Single()).Text.Contains("Lymphknoten"))
                throw new InvalidOperationException("Generated catalogue instructions missing from editor.");
            var questionLines = ((TextBox)settingsForm.Controls.Find("instructionQuestions", true).Single()).Lines;
            if (questionLines.Count(line => line.Length > 0) != 7)
                throw new InvalidOperationException("Generated follow-up questions must be shown on separate lines.");
            using var image = new Bitmap(settingsForm.Width, settingsForm.Height);
            settingsForm.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(Path.Combine(directory, "ki-anweisungen-fragenkatalog.png"));
            settingsForm.Close();
        }

        // Default settings, with each tab selected in turn and its layout settled. Every visible
        // label must fit its wrapped text, and each tab is saved as settings-<index>.png.
        using (var settingsForm = new SettingsForm(new AnnaSettings(), null))
        {
            settingsForm.Show();
            Application.DoEvents();
            var tabs = Descendants(settingsForm).OfType<TabControl>().Single();
            for (var index = 0; index < tabs.TabCount; index++)
            {
                tabs.SelectedIndex = index;
                settingsForm.PerformLayout();
                Application.DoEvents();
                foreach (var label in Descendants(settingsForm).OfType<Label>().Where(label => label.Visible))
                {
                    var textSize = TextRenderer.MeasureText(label.Text, label.Font,
                        new Size(Math.Max(1, label.Width - 4), int.MaxValue), TextFormatFlags.WordBreak);
                    if (textSize.Height > label.Height)
                        throw new InvalidOperationException(
                            $"Settings text clipped ({label.Width}x{label.Height}, needs {textSize.Width}x{textSize.Height}): {label.Text}");
                }
                using var image = new Bitmap(settingsForm.Width, settingsForm.Height);
                settingsForm.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                image.Save(Path.Combine(directory, "settings-" + index + ".png"));
            }
        }
        // The failure and warning counts are constants because any failure would have thrown
        // before this point; checks holds one entry per screenshot.
        File.WriteAllText(Path.Combine(directory, "ui-checks.json"), JsonSerializer.Serialize(new
        {
            checks,
            voice = "Gemini 3.8 Live / Aoede · lokaler Test",
            failures = 0,
            warnings = 0
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Lazy pre-order walk: each child is yielded before its own descendants, recursing to any
    /// depth.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (var descendant in Descendants(child))
                yield return descendant;
        }
    }

    /// <summary>Checks the tablet lock, the unlock code, the setup wizard layout and the About window.</summary>
    private static void VerifyTabletLockAndWizard(string directory)
    {
        // Each of the four states is locked, checked, saved as locked-<state>.png and then
        // unlocked again.
        foreach (var state in new[] { "welcome", "listening", "form-selection", "newpatient-review" })
        {
            using var form = new MainForm(designMode: true) { ClientSize = new Size(1220, 820) };
            form.Show();
            form.ShowPreview(state);
            form.PreviewLock(true);
            form.PerformLayout();
            Application.DoEvents();
            // Practice functions must be hidden while locked, and each of these names must exist
            // exactly once.
            foreach (var hidden in new[] { "patientPanel", "openSettings", "openAbout", "chooseAnamnesisKind", "lockSpeech", "abortInterview", "copyInterview", "reviewInterview", "exportInterview", "pauseInterview" })
                if (form.Controls.Find(hidden, true).Single().Visible)
                    throw new InvalidOperationException("Practice function visible while locked: " + hidden);
            // These buttons may be absent, but any that do exist must be hidden.
            foreach (var removed in new[] { "copyQuestionnaire", "saveQuestionnaire", "exportQuestionnaire", "newQuestionnaire" })
                if (form.Controls.Find(removed, true).Any(c => c.Visible))
                    throw new InvalidOperationException("Questionnaire export or restart visible while locked.");
            if (!form.Controls.Find("lockTablet", true).Single().Visible || form.Controls.Find("lockTablet", true).Single().Text != "Entsperren")
                throw new InvalidOperationException("Unlock access missing.");
            // In welcome, the start button stays visible with its caption and no session has
            // begun; in listening it must be hidden.
            if (state == "welcome" && (!form.Controls.Find("startInterview", true).Single().Visible
                || form.Controls.Find("startInterview", true).Single().Text != "Gespräch starten" || form.SessionForChecks is not null))
                throw new InvalidOperationException("Locked patient view must keep explicit start without starting a session.");
            if (state == "listening" && form.Controls.Find("startInterview", true).Single().Visible)
                throw new InvalidOperationException("Start must be hidden during an active interview.");
            using (var image = new Bitmap(form.Width, form.Height))
            {
                form.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                image.Save(Path.Combine(directory, "locked-" + state + ".png"));
            }
            // Unlocking must bring back the patient panel.
            form.PreviewLock(false);
            Application.DoEvents();
            if (!form.Controls.Find("patientPanel", true).Single().Visible)
                throw new InvalidOperationException("Practice controls not restored after unlock.");
            form.Close();
        }

        // The dialog is built with the hash of 0246. A wrong code must not close it with OK and
        // must show a message containing "falsch", while 2801 must be accepted as a recovery code.
        using (var unlock = new UnlockDialog(TabletLockCode.Create("0246"), new TabletUnlockGuard()))
        {
            unlock.Show();
            Application.DoEvents();
            ((TextBox)unlock.Controls.Find("unlockCode", true).Single()).Text = "1111";
            ((Button)unlock.Controls.Find("acceptUnlock", true).Single()).PerformClick();
            if (unlock.DialogResult == DialogResult.OK || !unlock.Controls.Find("unlockMessage", true).Single().Text.Contains("falsch"))
                throw new InvalidOperationException("Wrong code unlocked tablet.");
            ((TextBox)unlock.Controls.Find("unlockCode", true).Single()).Text = "2801";
            ((Button)unlock.Controls.Find("acceptUnlock", true).Single()).PerformClick();
            if (unlock.DialogResult != DialogResult.OK)
                throw new InvalidOperationException("Recovery code did not unlock tablet.");
        }

        using var wizard = new SetupWizard(new AnnaSettings { Email = "test@example.invalid", License = "ANNA-TEST" });
        wizard.Show();
        Application.DoEvents();
        // Steps 0 to 3. Step 1 must contain the microphone test controls, and on every step the
        // labels must fit and the visible buttons must lie inside the wizard.
        for (var step = 0; step < 4; step++)
        {
            wizard.PreviewStep(step);
            wizard.PerformLayout();
            Application.DoEvents();
            if (step == 1 && (wizard.Controls.Find("testMicrophone", true).Length != 1 || wizard.Controls.Find("microphoneTestLevel", true).Length != 1))
                throw new InvalidOperationException("Microphone record/playback test missing in setup.");
            foreach (var label in Descendants(wizard).OfType<Label>().Where(c => c.Visible))
                if (TextRenderer.MeasureText(label.Text, label.Font,
                    new(Math.Max(1, label.Width - 4), int.MaxValue), TextFormatFlags.WordBreak).Height > label.Height)
                    throw new InvalidOperationException("Wizard text clipped: " + label.Text);
            foreach (var button in Descendants(wizard).OfType<Button>().Where(c => c.Visible))
                if (!wizard.ClientRectangle.Contains(wizard.RectangleToClient(button.RectangleToScreen(button.ClientRectangle))))
                    throw new InvalidOperationException("Wizard navigation clipped.");
            using var image = new Bitmap(wizard.Width, wizard.Height);
            wizard.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(Path.Combine(directory, "setup-" + step + ".png"));
        }
        wizard.Close();

        // The update callback returns a completed task, so it does nothing. The window must show
        // AppVersion.Display and a PictureBox logo with an image, and every visible label must
        // fit.
        using var about = new AboutForm("ANNA ist aktuell.", () => Task.CompletedTask);
        about.Show(); Application.DoEvents();
        if (about.Controls.Find("aboutVersion", true).Single().Text != AppVersion.Display || about.Controls.Find("annaLogo", true).Single() is not PictureBox { Image: not null })
            throw new InvalidOperationException("About version/build/logo incorrect.");
        foreach (var label in Descendants(about).OfType<Label>().Where(c => c.Visible))
            if (TextRenderer.MeasureText(label.Text, label.Font,
                new(Math.Max(1, label.Width - 4), int.MaxValue), TextFormatFlags.WordBreak).Height > label.Height)
                throw new InvalidOperationException("About text clipped: " + label.Text);
        using (var image = new Bitmap(about.Width, about.Height))
        {
            about.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
            image.Save(Path.Combine(directory, "about.png"));
        }
        about.Close();
    }
}
