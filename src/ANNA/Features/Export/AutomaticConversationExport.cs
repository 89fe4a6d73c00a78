/*
 * Save applies the settings' gate and validation, then calls Write, which builds one path per
 * record from the patient file name, start time, the first eight hex digits of the record id and
 * the format. Write hashes the record's content into a fingerprint and compares it with the one
 * stored for that path, so unchanged records are not rewritten unless forced. The optional connect
 * callback wraps directory creation and writing, which lets a network connection stay open for
 * exactly that span. The fingerprint table is shared state guarded by a lock because
 * WindowsNetworkTransfer calls Write from the thread pool.
 */
using System.Security.Cryptography;
using System.Text;

namespace ANNA;

// Writes completed anamneses as TXT/PDF into a folder; one file per record, updated when its content changes.
public sealed class AutomaticConversationExport
{
    /// <summary>
    /// Maps each output path to the fingerprint last written there; the keys ignore case, so paths
    /// differing only in letter case count as one file.
    /// </summary>
    private readonly Dictionary<string, string> written = new(StringComparer.OrdinalIgnoreCase);

    public string? Save(AnnaSettings settings, AnamnesisRecord record, bool manual)
    {
        // A manual save skips only the auto-export switch; it still needs a directory, and without
        // one nothing is written and null is returned.
        if ((!manual && !settings.AutoExportConversation) || string.IsNullOrWhiteSpace(settings.ConversationExportDirectory)) return null;
        Validate(settings);
        return Write(settings.ConversationExportDirectory.Trim(), settings.ConversationExportFormat, record, false);
    }

    internal string? Write(string directory, string format, AnamnesisRecord record, bool force, Func<IDisposable?>? connect = null)
    {
        // For format "PDF" the name ends in "-yyyyMMdd-HHmm-" followed by the first 8 of the id's
        // 32 "N" hex digits and ".pdf".
        var path = Path.Combine(directory.Trim(), AnamnesisExport.FileName(record.Patient) + "-" + record.StartedAt.ToString("yyyyMMdd-HHmm")
            + "-" + record.Id.ToString("N")[..8] + "." + format.ToLowerInvariant());
        // Only kind, start time, completion flag and report text count; a change elsewhere in the
        // record does not trigger a rewrite.
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", record.Kind, record.StartedAt, record.Complete, record.Report))));
        lock (written)
            if (!force && written.TryGetValue(path, out var known) && known == fingerprint && File.Exists(path)) return null;
        // connect may return null; a using block accepts null and then simply skips disposal.
        using (connect?.Invoke())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AnamnesisExport.Write(path, record);
        }
        // Stored only after a successful write, so a failed write leaves nothing behind and the
        // next call tries again.
        lock (written) written[path] = fingerprint;
        return path;
    }

    /// <summary>
    /// Surfaces a missing folder or missing write permission as an exception by writing and
    /// deleting a probe file; the random GUID in its name avoids clashes with existing files.
    /// </summary>
    public static void TestDirectory(string directory, string format)
    {
        CheckTarget(directory, format, "Zielordner");
        Directory.CreateDirectory(directory);
        var probe = Path.Combine(directory, ".anna-schreibtest-" + Guid.NewGuid().ToString("N") + "." + format.ToLowerInvariant());
        File.WriteAllText(probe, "ANNA");
        File.Delete(probe);
    }

    public static void Validate(AnnaSettings settings)
    {
        // An enabled export with an empty folder throws here, and a folder given while export is
        // off is still checked.
        if (settings.AutoExportConversation || !string.IsNullOrWhiteSpace(settings.ConversationExportDirectory))
            CheckTarget(settings.ConversationExportDirectory, settings.ConversationExportFormat, "Zielordner");
    }

    internal static void CheckTarget(string directory, string format, string name)
    {
        if (string.IsNullOrWhiteSpace(directory)) throw new ArgumentException($"Bitte einen {name} angeben.");
        // The match is case-sensitive: "pdf" is rejected.
        if (format is not ("PDF" or "TXT")) throw new ArgumentException("Bitte PDF oder TXT als Dateiformat wählen.");
        directory = directory.Trim();
        // Relative paths such as "Anamnesen" are rejected; a drive path like D:\Anamnesen or a UNC
        // path starting with \\ passes.
        if (directory.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !(Path.IsPathRooted(directory) || directory.StartsWith(@"\\")))
            throw new ArgumentException($"Der {name} muss als vollständiger Pfad angegeben werden, z. B. D:\\Anamnesen oder \\\\Server\\Freigabe\\Anamnesen.");
    }
}
