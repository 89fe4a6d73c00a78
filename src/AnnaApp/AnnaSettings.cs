/*
 * Holds the app's persisted settings and stores them as JSON encrypted with Windows DPAPI for the
 * current user. Load decrypts and deserializes the file if it exists, otherwise it starts from
 * defaults. It then runs three update passes and writes the settings back only when one of them
 * reports a change. Save writes to a unique temp file and then moves it over the target, so a
 * failed write leaves the previous file in place.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ANNA;

public sealed class AnnaSettings
{
    public string Email { get; set; } = "";
    public string License { get; set; } = "";
    /// -1 = Windows-Standardmikrofon, sonst WaveIn-Gerätenummer.
    public int Microphone { get; set; } = -1;
    public bool GptLiveTest { get; set; }
    public string TabletCodeHash { get; set; } = "";
    public bool TabletLocked { get; set; }
    public bool SetupCompleted { get; set; }
    public bool IncludeUnremarkableFindings { get; set; } = true;
    /// <summary>
    /// The setter turns null into an empty list, so a JSON null still yields a usable list.
    /// </summary>
    public List<ConversationInstruction> ConversationInstructions { get; set => field = value ?? []; } = [];
    public bool ConversationInstructionDefaultsApplied { get; set; }
    public bool ClinicalQuestionUpdatesApplied { get; set; }
    public bool SymptomClosingUpdatesApplied { get; set; }
    public bool AutoExportConversation { get; set; }
    public string ConversationExportDirectory { get; set; } = "";
    public string ConversationExportFormat { get; set; } = "PDF";
    public WindowsNetworkOptions NetworkTransfer { get; set; } = new();
    public PracticePrivacy Privacy { get; set; } = new();
}

/// Speichert die Einstellungen verschlüsselt (DPAPI, Windows-Benutzer) außerhalb des Programmordners.
public sealed class SettingsStore(string? directory = null)
{
    /// <summary>
    /// Load and Save must use the same entropy bytes; data protected with different entropy cannot
    /// be unprotected.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Sytezo.ANNA.Settings.v1");
    private readonly string path = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Sytezo", "ANNA"), "einstellungen.bin");

    public AnnaSettings Load()
    {
        var settings = new AnnaSettings();
        if (File.Exists(path))
        {
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser);
            // The decrypted bytes are zeroed after deserializing, even on failure. A JSON null
            // body throws rather than resetting the settings to defaults.
            try { settings = JsonSerializer.Deserialize<AnnaSettings>(bytes) ?? throw new InvalidDataException("Die Einstellungsdatei ist leer."); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        var changed = ConversationInstructionDefaults.ApplyOnce(settings);
        // The code uses |= rather than ||, so every pass runs even after an earlier one has
        // changed something.
        changed |= ConversationInstructionDefaults.ApplyClinicalUpdates(settings);
        changed |= ConversationInstructionDefaults.ApplyClosingUpdates(settings);
        if (changed) Save(settings);
        return settings;
    }

    public void Save(AnnaSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(settings);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The settings are encrypted before they touch the disk. The temp file is deleted in
        // finally if the move did not happen.
        try { File.WriteAllBytes(temp, ProtectedData.Protect(json, Entropy, DataProtectionScope.CurrentUser)); File.Move(temp, path, true); }
        finally { CryptographicOperations.ZeroMemory(json); if (File.Exists(temp)) File.Delete(temp); }
    }
}
