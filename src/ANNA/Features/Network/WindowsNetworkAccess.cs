/*
 * Connects to a Windows file share with explicit credentials through mpr.dll and returns an
 * IDisposable that drops the connection again, turning each failure code into a German
 * WindowsNetworkException. ShareRoot reduces a UNC folder to its \\server\share root, which both
 * the connection and the credential planner use. ErrorMessage and UserFacingErrorClassifier map
 * exceptions to user-facing text; the more specific network mapping runs first and hands anything
 * it does not recognise to the classifier.
 */
using System.Runtime.InteropServices;

namespace ANNA;

public sealed class WindowsNetworkException(string message) : IOException(message);

// Windows network logon to a share (mpr.dll) and the German messages for failed transfers.
public static class WindowsNetworkAccess
{
    /// <summary>
    /// Sequential layout with Unicode strings matches the NETRESOURCE structure that
    /// WNetAddConnection2 expects, so the field order must stay as it is.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetResource { public int Scope, Type, DisplayType, Usage; public string? LocalName, RemoteName, Comment, Provider; }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2([In] NetResource resource, string password, string user, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string name, int flags, bool force);

    private sealed class Connection(string share) : IDisposable
    {
        /// <summary>
        /// Cancels the share connection without force when the export is done.
        /// </summary>
        public void Dispose() => WNetCancelConnection2(share, 0, false);
    }

    internal static string? ShareRoot(string directory)
    {
        directory = directory.Trim();
        var parts = directory.Split('\\');
        // Example: "\\srv\docs\anna" splits into "", "", "srv", "docs", "anna" and yields
        // "\\srv\docs"; "\\srv" or "D:\x" yields null.
        return directory.StartsWith(@"\\") && parts.Length >= 4 && parts[2].Length > 0 && parts[3].Length > 0 ? $@"\\{parts[2]}\{parts[3]}" : null;
    }

    internal static IDisposable Connect(string directory, WindowsNetworkAccount account)
    {
        // Callers reach this only with a valid account, and an account exists only for a UNC share
        // root, so ShareRoot is not null here.
        var share = ShareRoot(directory)!;
        int result;
        // Type 1 requests a disk resource, and with no LocalName the share is connected without a
        // drive letter.
        try { result = WNetAddConnection2(new NetResource { Type = 1, RemoteName = share }, account.Password, account.UserName, 0); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Raised where mpr.dll or its entry point cannot be loaded, so the user is told to
            // configure the folder without a Windows user.
            throw new WindowsNetworkException("Die Windows-Netzwerkanmeldung ist auf diesem System nicht verfügbar. Bitte den Netzwerkordner ohne Windows-Benutzer eintragen.");
        }
        // Zero is success and yields the disposable; every other code throws, grouped by the
        // message shown, and unlisted codes show their number.
        return result switch
        {
            0 => new Connection(share),
            5 or 86 or 1326 or 1327 or 1330 or 1331 or 1909 => throw new WindowsNetworkException("Die Windows-Anmeldung am Netzwerkordner wurde abgelehnt. Bitte Benutzername und Kennwort prüfen."),
            53 or 67 or 1203 or 1222 => throw new WindowsNetworkException("Der Netzwerkordner ist nicht erreichbar. Bitte Server, Freigabe und Netzwerkverbindung prüfen."),
            1219 => throw new WindowsNetworkException("Zum Server besteht bereits eine Verbindung mit anderen Windows-Anmeldedaten. Bitte diese trennen oder dieselben Anmeldedaten verwenden."),
            _ => throw new WindowsNetworkException($"Die Windows-Netzwerkanmeldung ist fehlgeschlagen (Fehlercode {result}).")
        };
    }

    /// <summary>
    /// WindowsNetworkException and DirectoryNotFoundException both derive from IOException, so
    /// their arms must stay above the general IOException arm.
    /// </summary>
    public static string ErrorMessage(Exception exception) => exception switch
    {
        WindowsNetworkException or ArgumentException or InvalidOperationException => exception.Message,
        UnauthorizedAccessException or System.Security.SecurityException => "Keine Schreibberechtigung im Netzwerkordner. Bitte Freigabe- und Ordnerrechte prüfen.",
        DirectoryNotFoundException => "Der Netzwerkordner wurde nicht gefunden. Bitte Pfad und Netzwerkverbindung prüfen.",
        IOException => "Der Netzwerkordner ist nicht erreichbar oder die Datei ist gesperrt.",
        _ => UserFacingErrorClassifier.Classify(exception).Guidance
    };
}

public sealed record UserFacingError(string Guidance);

public static class UserFacingErrorClassifier
{
    /// <summary>
    /// ArgumentException messages, such as those from CheckTarget, are already German user text and
    /// pass through unchanged.
    /// </summary>
    public static UserFacingError Classify(Exception exception) => new(exception switch
    {
        UnauthorizedAccessException or System.Security.SecurityException => "Zugriff verweigert. Bitte die Schreibrechte für den Zielordner prüfen.",
        ArgumentException => exception.Message,
        System.Security.Cryptography.CryptographicException => "Gespeicherte Daten konnten nicht entschlüsselt werden. Bitte mit demselben Windows-Benutzer erneut versuchen.",
        _ => "Unerwarteter Fehler (" + exception.GetType().Name + "). Bitte Einstellungen prüfen und erneut versuchen."
    });
}
