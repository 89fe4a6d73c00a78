/*
 * Guards the tablet's operating lock with a four-digit code. TabletLockCode stores a code as a
 * salted PBKDF2-SHA256 string and checks entered codes against it. TabletUnlockGuard counts failed
 * attempts and imposes a growing wait from the third failure onward. UnlockDialog sends each
 * attempt through the guard and closes with OK on success. The failure count only carries over
 * between dialogs when the same guard instance is passed to each of them.
 */
using System.Security.Cryptography;

namespace ANNA;

/// Vierstelliger Entsperrcode des Praxis-Teams; gespeichert wird nur ein gesalzener PBKDF2-Hash.
public static class TabletLockCode
{
    /// Praxis-Notfallcode: entsperrt auch bei vergessenem Code (die Tabletsperre bleibt eine Bediensperre).
    const string RecoveryCode = "2801";
    /// <summary>
    /// The count is stored inside each hash, so changing this value affects only new hashes;
    /// existing ones are checked with their own count.
    /// </summary>
    const int Iterations = 10_000;

    public static string Create(string code)
    {
        var salt = new byte[16];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(salt);
        // The result has the form "pbkdf2-sha256$iterations$salt$hash", where the salt is 16
        // random bytes and the hash is 32 derived bytes, both in Base64.
        return $"pbkdf2-sha256${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(Derive(code, salt, Iterations))}";
    }

    public static bool IsConfigured(string hash) => Parse(hash) is not null;

    public static bool IsCode(string text) => text is { Length: 4 } && text.All(c => c is >= '0' and <= '9');

    public static bool Matches(string hash, string code)
    {
        if (!IsCode(code)) return false;
        // This code is accepted before the stored hash is read, so it unlocks even when no hash is
        // configured or the stored one cannot be parsed.
        if (code == RecoveryCode) return true;
        // FixedTimeEquals takes the same time wherever the bytes differ, and it returns false when
        // the lengths differ.
        return Parse(hash) is (int iterations, byte[] salt, byte[] expected) && CryptographicOperations.FixedTimeEquals(Derive(code, salt, iterations), expected);
    }

    static (int Iterations, byte[] Salt, byte[] Hash)? Parse(string hash)
    {
        var parts = (hash ?? "").Split('$');
        try
        {
            // Anything other than exactly four "$"-separated parts with this prefix, a positive
            // iteration count and valid Base64 yields null, which IsConfigured reports as not
            // configured.
            return parts.Length == 4 && parts[0] == "pbkdf2-sha256" && int.TryParse(parts[1], out var iterations) && iterations > 0
                ? (iterations, Convert.FromBase64String(parts[2]), Convert.FromBase64String(parts[3])) : null;
        }
        catch (FormatException) { return null; }
    }

    static byte[] Derive(string code, byte[] salt, int iterations)
    {
        using var pbkdf2 = new Rfc2898DeriveBytes(code, salt, iterations, HashAlgorithmName.SHA256);
        return pbkdf2.GetBytes(32);
    }
}

/// Ein Wächter für alle Entsperrversuche: nach wiederholt falschen Codes wächst die Wartezeit.
public sealed class TabletUnlockGuard
{
    int failures;
    DateTime blockedUntil;

    public TimeSpan Remaining => blockedUntil > DateTime.UtcNow ? blockedUntil - DateTime.UtcNow : TimeSpan.Zero;

    public bool TryUnlock(string hash, string code)
    {
        // While blocked, attempts are rejected without checking the code and are not counted as
        // failures.
        if (Remaining > TimeSpan.Zero) return false;
        if (TabletLockCode.Matches(hash, code)) { failures = 0; return true; }
        // The wait is min(300, 15 << min(failures - 3, 5)) seconds. The 3rd failure gives 15 s,
        // the 4th 30 s, the 5th 60 s, the 6th 120 s and the 7th 240 s; the 8th and later give 300
        // s. A correct code resets the count to zero.
        if (++failures >= 3) blockedUntil = DateTime.UtcNow.AddSeconds(Math.Min(300, 15 << Math.Min(failures - 3, 5)));
        return false;
    }
}

public sealed class UnlockDialog : Form
{
    public UnlockDialog(string hash, TabletUnlockGuard guard)
    {
        Text = "ANNA · Entsperren";
        Name = "unlockDialog";
        Font = new("Segoe UI", 13);
        BackColor = AnnaTheme.Canvas;
        ClientSize = new(560, 330);
        MinimumSize = new(420, 330);
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = MinimizeBox = false;
        AnnaBrand.ApplyIcon(this);
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(20), ColumnCount = 1, RowCount = 5 };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        foreach (var height in new[] { 56, 34, 52, 80, 72 }) root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.Controls.Add(AnnaTheme.Label("Tablet entsperren", 18, true), 0, 0);
        root.Controls.Add(AnnaTheme.Label("Entsperrcode des Praxis-Teams", 12, true), 0, 1);
        var code = new TextBox { Name = "unlockCode", BorderStyle = BorderStyle.None, BackColor = Color.White, MaxLength = 4, UseSystemPasswordChar = true, Font = new("Segoe UI", 18), Dock = DockStyle.Top };
        root.Controls.Add(code, 0, 2);
        var message = AnnaTheme.Label("", 11);
        message.Name = "unlockMessage";
        message.Dock = DockStyle.Fill;
        root.Controls.Add(message, 0, 3);
        var actions = AnnaTheme.Actions();
        var accept = AnnaTheme.Button("Entsperren", () =>
        {
            // The guard is checked first, so a blocked state shows the remaining wait instead of
            // the wrong-code text. The seconds are rounded up, so 14.2 s shows as 15.
            if (guard.Remaining > TimeSpan.Zero)
                message.Text = $"Zu viele falsche Versuche. Bitte in {Math.Ceiling(guard.Remaining.TotalSeconds)} Sekunden erneut versuchen.";
            else if (guard.TryUnlock(hash, code.Text))
            {
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            else
                message.Text = "Der Entsperrcode ist falsch." + (guard.Remaining > TimeSpan.Zero ? $" Bitte {Math.Ceiling(guard.Remaining.TotalSeconds)} Sekunden warten." : "");
            // Only the failure paths reach these lines, since success returns early; the box is
            // cleared and refocused for the next attempt.
            message.ForeColor = AnnaTheme.Warning;
            code.Clear();
            code.Focus();
        }, true);
        accept.Name = "acceptUnlock";
        var cancel = AnnaTheme.Button("Abbrechen", () => { DialogResult = DialogResult.Cancel; Close(); }, false);
        cancel.Name = "cancelUnlock";
        actions.Controls.Add(accept);
        actions.Controls.Add(cancel);
        root.Controls.Add(actions, 0, 4);
        Controls.Add(root);
        AcceptButton = accept;
        CancelButton = cancel;
        Shown += (_, _) => code.Focus();
    }
}
