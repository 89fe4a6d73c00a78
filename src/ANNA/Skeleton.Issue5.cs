// SKELETON (issue 5, saving): placeholder declarations so that the project compiles; replace with the real types.
namespace ANNA;
public sealed class AutomaticConversationExport
{
    public string? Save(AnnaSettings settings, AnamnesisRecord record, bool manual) => null;
    public static void TestDirectory(string directory, string format) { }
    public static void Validate(AnnaSettings settings) { }
}
public sealed record WindowsNetworkOptions(string Directory = "", string Format = "PDF", string WindowsUserName = "", string AccountUserName = "", string Password = "")
{
    public bool Enabled { get; init; }
    public void Validate() { }
    public WindowsNetworkOptions Snapshot() => this with { };
}
public sealed class WindowsNetworkTransfer
{
    public event Action<string>? StatusChanged;
    public Task<string?> SendAsync(WindowsNetworkOptions options, AnamnesisRecord record, bool manual, bool retry) => Task.FromResult<string?>(null);
    public Task SendAsync(WindowsNetworkOptions options, AnamnesisRecord record) => Task.CompletedTask;
    public void ResetFailures() { }
}
public sealed record WindowsNetworkAccount(string UserName, string Password);
public static class WindowsNetworkAuthenticationPlanner { public static WindowsNetworkAccount? Create(string directory, string user, string password) => null; }
public static class WindowsNetworkAccess { public static string ErrorMessage(Exception exception) => exception.Message; }
public sealed class WindowsNetworkException(string message) : Exception(message);
public sealed record UserFacingError(string Guidance);
public static class UserFacingErrorClassifier { public static UserFacingError Classify(Exception exception) => new(exception.Message); }
public sealed class WindowsNetworkSettings : Control
{
    public WindowsNetworkSettings(WindowsNetworkOptions options) { }
    public WindowsNetworkOptions Snapshot() => new();
    public void Saved(WindowsNetworkOptions options) { }
}
