// SKELETON (issue 4, settings/lock/licence): placeholder declarations so that the project compiles; replace with the real types.
namespace ANNA;
public sealed class AnnaSettings
{
    public string Email { get; set; } = "";
    public string License { get; set; } = "";
    public int Microphone { get; set; } = -1;
    public bool GptLiveTest { get; set; }
    public string TabletCodeHash { get; set; } = "";
    public bool TabletLocked { get; set; }
    public bool SetupCompleted { get; set; }
    public bool IncludeUnremarkableFindings { get; set; } = true;
    public List<ConversationInstruction> ConversationInstructions { get; set; } = [];
    public bool ConversationInstructionDefaultsApplied { get; set; }
    public bool ClinicalQuestionUpdatesApplied { get; set; }
    public bool SymptomClosingUpdatesApplied { get; set; }
    public bool AutoExportConversation { get; set; }
    public string ConversationExportDirectory { get; set; } = "";
    public string ConversationExportFormat { get; set; } = "PDF";
    public WindowsNetworkOptions NetworkTransfer { get; set; } = new();
    public PracticePrivacy Privacy { get; set; } = new();
}
public sealed class SettingsStore(string? directory = null)
{
    public AnnaSettings Load() => new();
    public void Save(AnnaSettings settings) { }
}
public static class TabletLockCode
{
    public static string Create(string code) => code;
    public static bool IsConfigured(string hash) => hash.Length > 0;
    public static bool IsCode(string text) => text.Length == 4;
}
public sealed class TabletUnlockGuard { }
public sealed class UnlockDialog : Form { public UnlockDialog(string hash, TabletUnlockGuard guard) { } }
public sealed class SetupWizard : Form
{
    public SetupWizard(AnnaSettings settings) { Result = settings; }
    public AnnaSettings Result { get; private set; }
    public void PreviewStep(int step) { }
}
public static class AnnaLicense
{
    public static Task<string> VerifyAsync(AnnaSettings settings) => throw new InvalidOperationException("Lizenz nicht geprüft.");
}
