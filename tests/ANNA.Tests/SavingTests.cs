/*
 * Tests saving an anamnesis record: automatic export as TXT or PDF, re-saving one record into the
 * same file, copying to a network folder with WindowsNetworkTransfer and its failure handling,
 * queuing an interrupted conversation, the archive window's answer to a tampered record file, and
 * refusal of unusable settings. Each test instance gets its own temp directory, removed in Dispose
 * if it exists. Each instance also builds one example record with a fixed patient, from which the
 * tests derive variants with `with`.
 */
using ANNA;
using ANNA.Tests;
using PdfSharp.Pdf.IO;

public sealed class SavingTests : IDisposable
{
    private readonly string directory = Path.Combine(Path.GetTempPath(), "ANNA-saving-" + Guid.NewGuid().ToString("N"));
    private readonly AnamnesisRecord record = AnamnesisRecord.FromVoice(InterviewSession.Example(), new FormPatient("Erika", "Beispiel", "12.03.1980", "weiblich"));

    public void Dispose() { if (Directory.Exists(directory)) Directory.Delete(directory, true); }

    [Fact]
    public void Automatic_export_writes_txt_and_readable_pdf()
    {
        var txt = new AutomaticConversationExport().Save(new AnnaSettings { AutoExportConversation = true, ConversationExportDirectory = directory, ConversationExportFormat = "TXT" }, record, false);
        var pdf = new AutomaticConversationExport().Save(new AnnaSettings { AutoExportConversation = true, ConversationExportDirectory = directory, ConversationExportFormat = "PDF" }, record, false);
        Assert.Contains("Patient: Beispiel, Erika", File.ReadAllText(txt!));
        using var document = PdfReader.Open(pdf!, PdfDocumentOpenMode.Import);
        Assert.True(document.PageCount >= 1);
        // With AutoExportConversation left off and the last argument false, nothing is written and
        // Save returns null; the next test passes true and gets a file without that setting.
        Assert.Null(new AutomaticConversationExport().Save(new AnnaSettings { ConversationExportDirectory = directory }, record, false));
    }

    [Fact]
    public void Later_save_of_the_same_record_updates_its_file()
    {
        var settings = new AnnaSettings { ConversationExportDirectory = directory, ConversationExportFormat = "TXT" };
        var exporter = new AutomaticConversationExport();
        var first = exporter.Save(settings, record, true);
        // Saving an unchanged record again returns null; a changed Report rewrites the same path,
        // and a new Id makes a second file, giving 2 in total.
        Assert.Null(exporter.Save(settings, record, true));
        var second = exporter.Save(settings, record with { Report = record.Report + "\r\nvom Patienten bestätigt" }, true);
        Assert.Equal(first, second);
        Assert.Contains("vom Patienten bestätigt", File.ReadAllText(second!));
        exporter.Save(settings, record with { Id = Guid.NewGuid() }, true);
        Assert.Equal(2, Directory.GetFiles(directory).Length);
    }

    [Fact]
    public async Task Network_transfer_writes_into_the_folder()
    {
        var transfer = new WindowsNetworkTransfer();
        var status = "";
        transfer.StatusChanged += message => status = message;
        // A local subfolder serves as the network folder; the status message must name the written
        // path.
        var path = await transfer.SendAsync(new WindowsNetworkOptions(Path.Combine(directory, "Netz"), "PDF") { Enabled = true }, record, true, false);
        Assert.True(File.Exists(path));
        Assert.Contains(path!, status);
    }

    [Fact]
    public async Task Failed_windows_logon_is_a_network_error_and_automatic_retry_waits_for_reset()
    {
        var transfer = new WindowsNetworkTransfer();
        var options = new WindowsNetworkOptions(@"\\server\praxis\ANNA", "TXT", "praxis", "", "geheim") { Enabled = true };
        await Assert.ThrowsAsync<WindowsNetworkException>(() => transfer.SendAsync(options, record, false, false));
        // After one failure the same call returns null instead of throwing, until ResetFailures
        // lets the next call try again and throw.
        Assert.Null(await transfer.SendAsync(options, record, false, false));
        transfer.ResetFailures();
        var error = await Assert.ThrowsAsync<WindowsNetworkException>(() => transfer.SendAsync(options, record, false, false));
        // The exception's Message must equal the text WindowsNetworkAccess.ErrorMessage builds
        // from it.
        Assert.Equal(error.Message, WindowsNetworkAccess.ErrorMessage(error));
    }

    [Fact]
    public async Task Queued_interrupted_conversation_is_delivered()
    {
        var exports = new InterruptedConversationExports(directory);
        var options = new WindowsNetworkOptions(Path.Combine(directory, "Netz"), "TXT") { Enabled = true };
        Assert.True(exports.Enqueue(options, record with { Complete = false }, "ANNA: Was führt Sie zu uns?\nPatient: Rückenschmerzen."));
        // ProcessAsync must deliver the queued record, and the single file in the network folder
        // must hold the conversation text.
        await exports.ProcessAsync(options);
        Assert.Equal("Abbruchprotokoll zur Netzwerkübertragung versendet.", exports.Status);
        Assert.Contains("Rückenschmerzen", File.ReadAllText(Assert.Single(Directory.GetFiles(options.Directory))));
    }

    [Fact]
    public void Archive_window_reports_a_record_file_that_fails_its_checks() => Ui.Run(() =>
    {
        var archive = new AnamnesisArchive(directory);
        var other = record with { Id = Guid.NewGuid() };
        archive.Save(record);
        archive.Save(other);
        // The file of `other` now holds `record`, with its old time, so the index still lists it.
        var otherFile = Path.Combine(directory, $"{other.Id:N}.anna");
        var written = File.GetLastWriteTimeUtc(otherFile);
        File.Copy(Path.Combine(directory, $"{record.Id:N}.anna"), otherFile, true);
        File.SetLastWriteTimeUtc(otherFile, written);
        using var form = new AnamnesisArchiveForm(archive);
        form.Show();
        var patients = (TreeView)form.Controls.Find("archivePatients", true).Single();
        // Selects the tree node of `other` under the first patient node; the form must then show
        // the unreadable-file message in some control.
        patients.SelectedNode = patients.Nodes[0].Nodes.Cast<TreeNode>().Single(n => ((AnamnesisHeader)n.Tag).Id == other.Id);
        Assert.Contains(form.Controls.OfType<Control>().SelectMany(Descendants), c => c.Text == "Diese Anamnese kann nicht gelesen werden. Die Datei bleibt erhalten.");
        // Walks the whole control tree, listing each control before its children.
        static IEnumerable<Control> Descendants(Control c) => c.Controls.Cast<Control>().SelectMany(Descendants).Prepend(c);
    });

    [Fact]
    public void Validate_refuses_unusable_settings()
    {
        // Each line is one refused case: export switched on without a directory, a relative export
        // directory, and network options with credentials for a plain local path.
        Assert.Throws<ArgumentException>(() => AutomaticConversationExport.Validate(new AnnaSettings { AutoExportConversation = true }));
        Assert.Throws<ArgumentException>(() => AutomaticConversationExport.TestDirectory("Exporte", "TXT"));
        Assert.Throws<ArgumentException>(() => new WindowsNetworkOptions(directory, "PDF", "praxis", "", "geheim").Validate());
    }
}
