/*
 * Keeps a persistent queue of interrupted-conversation records waiting for network transfer,
 * stored as a JSON list encrypted for the current Windows user. Enqueue stores an incomplete copy
 * of a record as a job keyed by record id and dialogue hash. ProcessAsync later sends the jobs
 * whose directory matches the current settings and removes each one after it is sent. Every file
 * read and write runs under the sync lock. Jobs flagged as needing credentials wait until
 * RetryAfterSettingsChange clears the flag.
 */
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ANNA;

public sealed record Question(string Id, string Section, string Text, string TopicId = "");

public sealed class InterruptedConversationExports
{
    /// <summary>
    /// Both Protect and Unprotect use this entropy, so changing it makes an existing queue file
    /// fail to decrypt.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Sytezo.ANNA.InterruptedExports.v1");
    private readonly string path;
    private readonly Func<WindowsNetworkOptions, AnamnesisRecord, Task>? sender;
    private readonly object sync = new();
    /// <summary>
    /// This semaphore has a count of one, so a second concurrent ProcessAsync call returns at once
    /// instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1);
    private readonly WindowsNetworkTransfer transfer = new();
    public string Status { get; private set; } = "";
    public InterruptedConversationExports(string? directory = null, Func<WindowsNetworkOptions, AnamnesisRecord, Task>? send = null)
    {
        path = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sytezo", "ANNA"), "abbruch-exporte.bin");
        sender = send;
    }
    /// <summary>
    /// Normalises a directory for comparison: " \\srv\Share\ " becomes "\\SRV\SHARE".
    /// </summary>
    private static string Target(string value) => value.Trim().TrimEnd('\\').ToUpperInvariant();
    /// <summary>
    /// Callers hold sync. The decrypted plaintext is zeroed once it has been deserialized.
    /// </summary>
    private List<Job> Load()
    {
        if (!File.Exists(path)) return [];
        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<List<Job>>(bytes) ?? []; }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// Writes to a unique temporary file and then replaces the target, so a failed write leaves the
    /// previous queue intact.
    /// </summary>
    private void Save(List<Job> jobs)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(jobs);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser)); File.Move(temp, path, true); }
        finally { CryptographicOperations.ZeroMemory(json); if (File.Exists(temp)) File.Delete(temp); }
    }
    public sealed record Job(string Key, string Directory, string Format, AnamnesisRecord Record, bool CredentialsRequired = false);
    public bool Enqueue(WindowsNetworkOptions options, AnamnesisRecord source, string dialogue)
    {
        // Options are validated only after these early exits, so disabled settings are never
        // validated.
        if (!options.Enabled || (source.Complete && !source.Report.Contains("Gespräch vorzeitig beendet")) || string.IsNullOrWhiteSpace(dialogue)) return false;
        options.Validate();
        // The key is 32 hex digits of the id plus 64 of the SHA-256, so a changed dialogue for the
        // same record gives a new job.
        var key = source.Id.ToString("N") + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dialogue)));
        lock (sync)
        {
            var jobs = Load();
            if (jobs.Any(j => j.Key == key)) return false;
            // A 101st job throws instead of replacing an older one.
            if (jobs.Count >= 100) throw new IOException("Die Liste offener Abbruch-Exporte ist voll. Das Gespräch bleibt im verschlüsselten Archiv.");
            var report = source.Report.Contains("Gespräch vorzeitig beendet") ? source.Report : AnamnesisRecord.PatientHeading(source.Patient) + "\r\n\r\nGespräch vorzeitig beendet · keine KI-Zusammenfassung verfügbar.\r\n\r\nDokumentierte Patientenangaben und Fragen – erkannter Wortlaut:\r\n" + dialogue;
            // The queued copy gets a fresh Id, while the job key keeps the source id.
            var partial = source with { Id = Guid.NewGuid(), Kind = "Unterbrochenes Gespräch", Complete = false, Confirmed = false, Report = report, StateJson = "" };
            jobs.Add(new Job(key, options.Directory, options.Format, partial));
            Save(jobs);
            Status = "Abbruchprotokoll zur Netzwerkübertragung vorgemerkt.";
            return true;
        }
    }
    public void RetryAfterSettingsChange()
    {
        lock (sync)
        {
            var jobs = Load();
            Save(jobs.Select(j => j with { CredentialsRequired = false }).ToList());
        }
    }
    public async Task ProcessAsync(WindowsNetworkOptions current)
    {
        if (!await sending.WaitAsync(0)) return;
        try
        {
            List<Job> eligible;
            // Jobs are taken as a snapshot so the sends run outside the lock; jobs for other
            // directories stay in the file.
            lock (sync) eligible = Load().Where(j => !j.CredentialsRequired && Target(j.Directory) == Target(current.Directory)).ToList();
            var auth = current.WindowsUserName.Length > 0 ? WindowsNetworkAuthenticationPlanner.Create(current.Directory, current.WindowsUserName, current.Password) : null;
            // Entered credentials that produce no plan, including a password without a user name,
            // park the eligible jobs.
            if ((current.WindowsUserName.Length > 0 || current.Password.Length > 0) && auth is null)
            {
                lock (sync)
                {
                    var jobs = Load();
                    foreach (var job in eligible)
                        jobs = jobs.Select(j => j.Key == job.Key ? j with { CredentialsRequired = true } : j).ToList();
                    Save(jobs);
                }
                Status = "Abbruchprotokoll gesichert · Windows-Anmeldedaten bitte erneut prüfen und speichern.";
                return;
            }
            foreach (var job in eligible)
            {
                try
                {
                    await (sender ?? transfer.SendAsync)(new(current.Directory, job.Format, current.WindowsUserName, auth?.UserName ?? current.WindowsUserName, auth?.Password ?? current.Password), job.Record);
                    // A job is removed only after its send succeeds.
                    lock (sync) Save(Load().Where(j => j.Key != job.Key).ToList());
                    Status = "Abbruchprotokoll zur Netzwerkübertragung versendet.";
                }
                catch (Exception ex)
                {
                    // The first failure ends the loop, and the remaining jobs stay queued for a
                    // later call.
                    Status = ex is AuthenticationException or WindowsNetworkException or HttpRequestException or IOException or TaskCanceledException
                        ? "Abbruchprotokoll gesichert; Versand wird beim nächsten Start erneut versucht."
                        : UserFacingErrorClassifier.Classify(ex).Guidance;
                    return;
                }
            }
        }
        catch (Exception ex) { Status = "Ausstehende Netzwerkliste konnte nicht gelesen werden: " + ex.GetType().Name; }
        finally { sending.Release(); }
    }
}
