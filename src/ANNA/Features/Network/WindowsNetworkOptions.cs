/*
 * Holds the network export settings; Validate checks the target folder with the shared export
 * rules and rejects partly entered credentials, and Account prefers AccountUserName over
 * WindowsUserName. WindowsNetworkAuthenticationPlanner turns folder, user and password into an
 * account only when the folder is a UNC share and a password exists, rewriting ".\name" to the
 * server's local account.
 */
namespace ANNA;

public sealed record WindowsNetworkOptions(string Directory = "", string Format = "PDF", string WindowsUserName = "", string AccountUserName = "", string Password = "")
{
    public bool Enabled { get; init; }

    public void Validate()
    {
        AutomaticConversationExport.CheckTarget(Directory, Format, "Netzwerkordner");
        // Both fields empty passes; a user name or password that does not form a valid account
        // throws.
        if ((WindowsUserName.Length > 0 || Password.Length > 0) && Account() is null)
            throw new ArgumentException("Für die Windows-Anmeldung bitte einen Netzwerkordner der Form \\\\Server\\Freigabe sowie Benutzername und Kennwort angeben.");
    }

    public WindowsNetworkOptions Snapshot() => this with { };

    internal WindowsNetworkAccount? Account() =>
        WindowsNetworkAuthenticationPlanner.Create(Directory, AccountUserName.Length > 0 ? AccountUserName : WindowsUserName, Password);
}

public sealed record WindowsNetworkAccount(string UserName, string Password);

public static class WindowsNetworkAuthenticationPlanner
{
    // ".\name" means a local account of the file server, not of this computer.
    public static WindowsNetworkAccount? Create(string directory, string user, string password)
    {
        var share = WindowsNetworkAccess.ShareRoot(directory);
        user = user.Trim();
        if (share is null || password.Length == 0) return null;
        // Example: directory "\\srv\docs" and user ".\clerk" give "srv" from the share root plus
        // "\clerk", so the account becomes "srv\clerk".
        if (user.StartsWith(@".\")) user = share.Split('\\')[2] + user[1..];
        var parts = user.Split('\\');
        // Accepts "name" or "domain\name" only: an empty user, an empty part such as "srv\", a
        // second backslash or any listed character yields null.
        return parts.Length <= 2 && parts.All(p => p.Length > 0) && user.IndexOfAny(['/', '"', ':', ';', '|', '=', ',', '+', '*', '?', '<', '>', '[', ']']) < 0
            ? new(user, password) : null;
    }
}
