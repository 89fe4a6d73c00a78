/*
 * Checks two settings-and-archiving paths end to end through the real forms. The first edits
 * conversation instructions and export options in SettingsForm, saves through a SettingsStore in a
 * throwaway temp folder, and reloads after each save to confirm what reached disk. The second runs
 * questionnaire and voice previews in MainForm. Hooks route every archive save into an
 * AnamnesisArchive and every automatic export into TXT and PDF writers, and the test then counts
 * the files produced. Element and Click are the shared helpers for finding named controls and
 * pressing buttons, and both paths delete their folder in finally even when a check throws.
 */
using PdfSharp.Pdf.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace ANNA;

internal static partial class PreviewCapture
{
    private static void VerifyConversationInstructions(string directory)
    {
        // A fresh GUID-named folder under the temp path. The StartsWith guard limits the recursive
        // delete in finally to something inside the temp directory.
        var root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ANNA-rules-ui-" + Guid.NewGuid().ToString("N")));
        if (!root.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Test settings outside temporary directory.");
        try
        {
            var savedSettings = new AnnaSettings { TabletCodeHash = TabletLockCode.Create("0246") };
            // One saved instruction to start with. The object is kept so the test can see whether
            // editing in the form touches it.
            savedSettings.ConversationInstructions = [new()
            {
                Name = "Husten",
                Concern = "Husten und Atemwegsbeschwerden",
                FollowUpQuestions = "Seit wann besteht der Husten?\nHaben Sie Fieber?"
            }];
            var store = new SettingsStore(root);
            using var settings = new SettingsForm(savedSettings, store);
            settings.Show();
            var tabs = Descendants(settings).OfType<TabControl>().Single();
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Name == "conversationInstructionsTab");
            Application.DoEvents();
            ((TextBox)Element(settings, "instructionName")).Text = "Husten – Praxisablauf";
            // Typing into the name box may change only the form's draft; the original settings
            // object must keep the old name until Save.
            if (savedSettings.ConversationInstructions[0].Name != "Husten")
                throw new InvalidOperationException("Draft changed saved configuration before Save.");
            // Adds a second entry and fills it; the questions use CRLF line breaks, as a
            // multi-line TextBox produces them.
            Click(settings, "addInstruction");
            ((TextBox)Element(settings, "instructionName")).Text = "Rückenschmerzen";
            ((TextBox)Element(settings, "instructionConcern")).Text = "Schmerzen im unteren Rücken";
            ((TextBox)Element(settings, "instructionQuestions")).Text = "Seit wann bestehen die Beschwerden?\r\nStrahlen die Schmerzen ins Bein aus?";
            Click(settings, "saveSettings");
            var persisted = store.Load();
            // Save must leave the window open and write both entries, with the second keeping its
            // follow-up questions.
            if (!settings.Visible || persisted.ConversationInstructions.Count != 2 || !persisted.ConversationInstructions[1].FollowUpQuestions.Contains("Strahlen"))
                throw new InvalidOperationException("Concern instructions did not save or window closed.");
            foreach (var id in new[] { "instructionName", "instructionConcern", "instructionQuestions" })
                if (((TextBox)Element(settings, id)).BorderStyle != BorderStyle.None)
                    throw new InvalidOperationException("Instruction input style differs from main form.");
            using (var image = new Bitmap(settings.Width, settings.Height))
            {
                settings.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                image.Save(Path.Combine(directory, "ki-anweisungen.png"));
            }
            ((ListControl)Element(settings, "instructionList")).SelectedIndex = 0;
            // Index 0 is the renamed first entry, so removing it and saving must leave only the
            // second entry on disk.
            Click(settings, "removeInstruction");
            Click(settings, "saveSettings");
            if (store.Load().ConversationInstructions.Count != 1 || store.Load().ConversationInstructions[0].Name != "Rückenschmerzen")
                throw new InvalidOperationException("Instruction delete not persisted.");
            // Switches to the export tab; the export directory lies inside root, so the finally
            // block removes it too.
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Name == "conversationExportTab");
            Application.DoEvents();
            ((CheckBox)Element(settings, "autoExportConversation")).Checked = true;
            ((TextBox)Element(settings, "conversationExportDirectory")).Text = Path.Combine(root, "Exporte");
            ((ComboBox)Element(settings, "conversationExportFormat")).SelectedItem = "TXT";
            Click(settings, "saveSettings");
            var savedExport = store.Load();
            // The reload must return all three export values, and Save must not have disposed the
            // form.
            if (!savedExport.AutoExportConversation || savedExport.ConversationExportDirectory != Path.Combine(root, "Exporte")
                || savedExport.ConversationExportFormat != "TXT" || settings.IsDisposed)
                throw new InvalidOperationException("Export settings did not persist or Save closed the settings window.");
            using (var image = new Bitmap(settings.Width, settings.Height))
            {
                settings.DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
                image.Save(Path.Combine(directory, "gespraech-speichern.png"));
            }
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Name == "conversationInstructionsTab");
            Application.DoEvents();
            // An added but empty entry must block Save with a message asking for the fields to be
            // filled in, and the single stored entry must stay untouched.
            Click(settings, "addInstruction");
            Click(settings, "saveSettings");
            if (!Element(settings, "instructionValidation").Text.Contains("ausfüllen") || store.Load().ConversationInstructions.Count != 1)
                throw new InvalidOperationException("Invalid draft replaced valid settings.");
            settings.Close();
        }
        finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
    }

    /// <summary>
    /// Recursive search by Name. Single throws when the name is missing or appears more than once,
    /// so every name used here must be unique in the control tree.
    /// </summary>
    private static Control Element(Control parent, string name) => parent.Controls.Find(name, true).Single();

    /// <summary>
    /// PerformClick raises Click synchronously; DoEvents then drains any messages it queued before
    /// the next check reads the UI.
    /// </summary>
    private static void Click(Control parent, string name)
    {
        ((Button)Element(parent, name)).PerformClick();
        Application.DoEvents();
    }

    private static void VerifyAutomaticArchiving()
    {
        var directory = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "ANNA-autoarchive-" + Guid.NewGuid().ToString("N")));
        if (!directory.StartsWith(Path.GetFullPath(Path.GetTempPath()), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Test archive outside temporary directory.");
        try
        {
            var archive = new AnamnesisArchive(directory);
            var exportSettings = new AnnaSettings { AutoExportConversation = true,
                ConversationExportDirectory = Path.Combine(directory, "Exporte"), ConversationExportFormat = "TXT" };
            var pdfSettings = new AnnaSettings { AutoExportConversation = true,
                ConversationExportDirectory = exportSettings.ConversationExportDirectory, ConversationExportFormat = "PDF" };
            var exporter = new AutomaticConversationExport();
            var pdfExporter = new AutomaticConversationExport();
            // Runs the PDF export and then the TXT export for every record the form hands over,
            // and returns the TXT exporter's result. Both write into the same Exporte folder.
            Func<AnamnesisRecord, string> exportAndPdf = record =>
            {
                pdfExporter.Save(pdfSettings, record, false);
                return exporter.Save(exportSettings, record, false);
            };
            // Each questionnaire kind must be archived unconfirmed as soon as it is complete. It
            // must be archived again as confirmed once Confirm is pressed, which also removes the
            // New and Save buttons.
            foreach (var state in new[] { "newpatient-review", "guided-review" })
            {
                using var form = new MainForm(designMode: true);
                form.ArchiveObserverForChecks = archive.Save;
                form.AutomaticExportForChecks = exportAndPdf;
                form.Show(); form.ShowPreview(state); Application.DoEvents();
                var questionnaire = (NewPatientQuestionnaire)form.Controls.Find("newPatientQuestionnaire", true).Single();
                if (!archive.List().Any(h => h.Id == questionnaire.Session!.Id) || archive.Load(questionnaire.Session!.Id).Confirmed)
                    throw new InvalidOperationException("Completed form was not saved automatically before confirmation.");
                if (form.Controls.Find("copyQuestionnaire", true).Single().Text != "Kopieren")
                    throw new InvalidOperationException("Form copy caption incorrect.");
                ((Button)form.Controls.Find("confirmQuestionnaire", true).Single()).PerformClick();
                if (!archive.Load(questionnaire.Session!.Id).Confirmed || form.Controls.Find("newQuestionnaire", true).Length != 0
                    || form.Controls.Find("saveQuestionnaire", true).Length != 0)
                    throw new InvalidOperationException("Confirmation was not autosaved or removed buttons remain.");
                form.Close();
            }
            // Two sessions, each exported on completion and again on confirmation, must give
            // exactly two TXT files. The confirmation therefore overwrote its earlier file, and
            // both files must contain the confirmation note.
            var exports = Directory.GetFiles(exportSettings.ConversationExportDirectory, "*.txt");
            if (exports.Length != 2 || exports.Any(f => !File.ReadAllText(f).Contains("vom Patienten bestätigt")))
                throw new InvalidOperationException("Both questionnaire completions must automatically export and confirmations must update the same files.");

            using (var form = new MainForm(designMode: true))
            {
                form.ArchiveObserverForChecks = archive.Save;
                form.AutomaticExportForChecks = exportAndPdf;
                form.Show(); form.ShowPreview("processing");
                var deadline = DateTime.UtcNow.AddSeconds(3);
                // Polls for up to 3 s until a third archive entry appears beside the two
                // questionnaires, giving the form's archive timer time to fire.
                while (DateTime.UtcNow < deadline && archive.List().Count < 3) { Application.DoEvents(); Thread.Sleep(5); }
                if (!archive.List().Any(h => archive.Load(h.Id).Report.Contains("Seit drei Tagen habe ich Schmerzen im unteren Rücken.")))
                    throw new InvalidOperationException("Voice draft was not automatically saved by the archive timer.");
                // The unfinished voice draft is archived but must not be exported, so the TXT
                // count stays at 2.
                if (Directory.GetFiles(exportSettings.ConversationExportDirectory, "*.txt").Length != 2)
                    throw new InvalidOperationException("Incomplete voice drafts must not create an export.");
                // Switching to complete must archive the session as complete straight away.
                form.ShowPreview("complete");
                if (!archive.Load(form.SessionForChecks!.Id).Complete
                    || form.Controls.Find("reviewInterview", true).Single().Text != "Gesprächsergebnis anzeigen")
                    throw new InvalidOperationException("Voice completion was not saved immediately or result caption incorrect.");
                form.Close();
            }
            // Each of the three sessions now needs one TXT file and one PDF. Every PDF must open
            // with PdfSharp in import mode and have at least one page.
            if (Directory.GetFiles(exportSettings.ConversationExportDirectory, "*.txt").Length != 3)
                throw new InvalidOperationException("Voice completion must automatically export too.");
            var pdfs = Directory.GetFiles(exportSettings.ConversationExportDirectory, "*.pdf");
            if (pdfs.Length != 3)
                throw new InvalidOperationException("All three anamnesis types must export as PDF too.");
            foreach (var pdf in pdfs)
            {
                using var document = PdfReader.Open(pdf, PdfDocumentOpenMode.Import);
                if (document.PageCount < 1)
                    throw new InvalidOperationException("Automatic PDF is unreadable.");
            }
            // Reads each .anna file as UTF-8 text. The marker "Beispiel", which the preview
            // patient details contain, must not appear there in readable form.
            if (Directory.GetFiles(directory, "*.anna").Any(p => Encoding.UTF8.GetString(File.ReadAllBytes(p)).Contains("Beispiel")))
                throw new InvalidOperationException("Archive must be encrypted.");
        }
        finally { if (Directory.Exists(directory)) Directory.Delete(directory, true); }
    }

}
