/*
 * Keeps each anamnesis as its own file, encrypted with Windows data protection for the current
 * user, next to an encrypted index of record headers. Save writes the record file first and then
 * the index, so the index's write time is never older than any record file. ReadIndex trusts the
 * index only if it still matches the files on disk; otherwise it rebuilds the index by decrypting
 * every record through Load. All public calls hold one lock, and the nested lock in Load is
 * allowed because C# locks are reentrant.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ANNA;

/// <summary>
/// Speichert jede Anamnese einzeln verschlüsselt im Windows-Benutzerprofil. Logische
/// Fehler in der Anwendung können verschlüsselte Archivdaten ohne denselben Windows-
/// Benutzer nicht lesbar machen.
/// </summary>
public sealed class AnamnesisArchive
{
    /// <summary>
    /// Each kind of file gets its own entropy, so a record file can't be decrypted as an index, or
    /// the other way round.
    /// </summary>
    private static readonly byte[] RecordEntropy = Encoding.UTF8.GetBytes("Sytezo.ANNA.Archive.Record.v1");
    private static readonly byte[] IndexEntropy = Encoding.UTF8.GetBytes("Sytezo.ANNA.Archive.Index.v1");
    private readonly object sync = new();
    public AnamnesisArchive(string? directory = null)
    {
        // Relative paths are made absolute once, so every later path is built from a fixed
        // directory.
        DirectoryPath = Path.GetFullPath(directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Sytezo", "ANNA", "Archiv"));
    }

    public string DirectoryPath { get; }
    /// <summary>
    /// Set by the last ReadIndex call, and zero whenever the stored index was trusted.
    /// </summary>
    public int UnreadableRecords { get; private set; }
    private string RecordPath(Guid id) => Path.Combine(DirectoryPath, $"{id:N}.anna");
    private string IndexPath => Path.Combine(DirectoryPath, "index.annaidx");

    public void Save(AnamnesisRecord record)
    {
        if (record.Id == Guid.Empty || record.Schema != 1 || string.IsNullOrWhiteSpace(record.Report))
            throw new InvalidDataException("Die Anamnese ist unvollständig.");
        record.Patient.Validate();
        lock (sync)
        {
            // The index is read before anything is written, because a rebuild here must not yet
            // see the new record file.
            var headers = ReadIndex();
            WriteEncrypted(RecordPath(record.Id), record, RecordEntropy);
            // Removing any earlier header with the same Id means a record saved again keeps one
            // index entry.
            headers.RemoveAll(i => i.Id == record.Id);
            headers.Add(record.Header);
            WriteEncrypted(IndexPath, headers, IndexEntropy);
        }
    }

    public AnamnesisRecord Load(Guid id)
    {
        if (id == Guid.Empty) throw new ArgumentException("Keine Anamnese ausgewählt.");
        lock (sync)
        {
            var record = ReadEncrypted<AnamnesisRecord>(RecordPath(id), RecordEntropy);
            // Comparing the Id with the file name stops a record copied or renamed under another
            // Id from loading.
            if (record.Schema != 1 || record.Id != id || string.IsNullOrWhiteSpace(record.Report))
                throw new InvalidDataException("Die Anamnesedatei ist ungültig.");
            record.Patient.Validate();
            return record;
        }
    }

    public IReadOnlyList<AnamnesisHeader> List()
    {
        lock (sync)
            return ReadIndex().OrderBy(i => i.Patient.LastName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i.Patient.FirstName, StringComparer.CurrentCultureIgnoreCase).ThenByDescending(i => i.StartedAt).ToArray();
    }

    private List<AnamnesisHeader> ReadIndex()
    {
        UnreadableRecords = 0;
        if (!Directory.Exists(DirectoryPath)) return [];
        var files = Directory.GetFiles(DirectoryPath, "*.anna");
        if (File.Exists(IndexPath))
        {
            try
            {
                var index = ReadEncrypted<List<AnamnesisHeader>>(IndexPath, IndexEntropy);
                // The index is used only if it has exactly one unique, non-empty Id per record
                // file, each Id's file exists, and no record file is newer than the index.
                if (index.Count == files.Length && index.Select(i => i.Id).Distinct().Count() == index.Count
                    && index.All(i => i.Id != Guid.Empty && File.Exists(RecordPath(i.Id)))
                    && files.All(f => File.GetLastWriteTimeUtc(f) <= File.GetLastWriteTimeUtc(IndexPath)))
                {
                    foreach (var header in index) header.Patient.Validate();
                    return index;
                }
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or InvalidDataException or ArgumentException) { }
        }
        // If the index is missing, stale or unreadable, it is rebuilt from the record files. Files
        // that fail to load are counted rather than stopping the rebuild.
        var rebuilt = new List<AnamnesisHeader>();
        foreach (var file in files)
        {
            try
            {
                // A file whose name is not a 32-digit GUID counts as unreadable.
                if (!Guid.TryParseExact(Path.GetFileNameWithoutExtension(file), "N", out var id)) throw new InvalidDataException();
                rebuilt.Add(Load(id).Header);
            }
            catch (Exception ex) when (ex is CryptographicException or JsonException or IOException or InvalidDataException or ArgumentException)
            {
                UnreadableRecords++;
            }
        }
        WriteEncrypted(IndexPath, rebuilt, IndexEntropy);
        return rebuilt;
    }

    private static T ReadEncrypted<T>(string path, byte[] entropy)
    {
        // Allows 4096 bytes above the 33,554,432-byte plaintext limit for encryption overhead, so
        // the cap is 33,558,528 bytes.
        if (new FileInfo(path).Length > 32L * 1024 * 1024 + 4096)
            throw new InvalidDataException("Die Archivdatei ist zu groß.");
        var data = ProtectedData.Unprotect(File.ReadAllBytes(path), entropy, DataProtectionScope.CurrentUser);
        // The decrypted JSON is wiped after it is parsed, whether parsing succeeds or fails.
        try { return JsonSerializer.Deserialize<T>(data) ?? throw new InvalidDataException("Die Archivdatei ist leer."); }
        finally { CryptographicOperations.ZeroMemory(data); }
    }

    private static void WriteEncrypted<T>(string path, T value, byte[] entropy)
    {
        var data = JsonSerializer.SerializeToUtf8Bytes(value);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (data.Length > 32 * 1024 * 1024)
                throw new InvalidDataException("Die Anamnese ist zu groß für das Archiv.");
            var protectedData = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temp file with a unique name and then moving it over the target means
            // the target is never partly written.
            File.WriteAllBytes(temp, protectedData);
            File.Move(temp, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
            // A temp file left over after a failed protect, write or move is deleted.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
