/*
 * SendAsync validates the options, then uses two id sets under one lock: running blocks a second
 * send of the same record, and failed holds automatic sends that threw. The file write runs on the
 * thread pool through AutomaticConversationExport.Write, opening a share connection only when a
 * Windows user is set. Failed ids block later automatic sends until a manual send, a retry or
 * ResetFailures.
 */
namespace ANNA;

// Writes anamneses into the network folder; an automatic transfer that failed waits for a manual one or changed settings.
public sealed class WindowsNetworkTransfer
{
    private readonly AutomaticConversationExport files = new();
    private readonly HashSet<Guid> running = [], failed = [];
    public event Action<string>? StatusChanged;

    /// <summary>
    /// Passes manual true, so this overload forces the write and is not held back by earlier
    /// failures.
    /// </summary>
    public Task SendAsync(WindowsNetworkOptions options, AnamnesisRecord record) => SendAsync(options, record, true, false);

    public async Task<string?> SendAsync(WindowsNetworkOptions options, AnamnesisRecord record, bool manual, bool retry)
    {
        options.Validate();
        lock (running)
            if ((!manual && !retry && failed.Contains(record.Id)) || !running.Add(record.Id)) return null;
        try
        {
            // manual becomes Write's force flag, so a manual send rewrites even unchanged content.
            var path = await Task.Run(() => files.Write(options.Directory, options.Format, record, manual,
                () => options.WindowsUserName.Length > 0 ? WindowsNetworkAccess.Connect(options.Directory, options.Account()!) : null));
            lock (running) failed.Remove(record.Id);
            if (path != null) StatusChanged?.Invoke("Anamnese im Netzwerkordner gespeichert: " + path);
            return path;
        }
        catch when (!manual)
        {
            lock (running) failed.Add(record.Id);
            throw;
        }
        finally { lock (running) running.Remove(record.Id); }
    }

    /// <summary>
    /// Lets the next automatic send of every recorded record try again, e.g. after the settings
    /// change.
    /// </summary>
    public void ResetFailures() { lock (running) failed.Clear(); }
}
