/*
 * Tests settings storage, the tablet lock, the licence check and the setup wizard's microphone
 * test. Settings are saved and reloaded through SettingsStore in a temporary folder and compared
 * by their JSON form. TabletLockCode hashes a lock code, and TabletUnlockGuard checks entered
 * codes; UnlockDialog is built with both. Licence and audio tests steer the program through
 * environment variables (ANNA_LICENSE_URL, ANNA_MICROPHONE_FILE, ANNA_SPEAKER_FILE, XDG_DATA_HOME)
 * and reset them in finally blocks, so later tests see the original values. Tests that show forms
 * go through Ui.Run, so they run on the single message-pumping UI thread.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace ANNA.Tests;

public class SettingsTests
{
    [Fact]
    public void SettingsRoundTripEncryptedWithDefaultsAppliedOnce()
    {
        var directory = Path.Combine(Path.GetTempPath(), "ANNA-settings-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new SettingsStore(directory);
            var settings = store.Load();
            // A fresh folder holds no settings file, so Load returns the defaults; the test
            // expects 43 conversation instructions among them.
            Assert.Equal(43, settings.ConversationInstructions.Count);
            // FollowUpQuestions is one string with one question per line, so splitting on '\n'
            // must give exactly 7 questions for this entry, one of them mentioning Lymphknoten.
            var throat = settings.ConversationInstructions.Single(r => r.Name == "Halsschmerzen und Schluckbeschwerden").FollowUpQuestions.Split('\n');
            Assert.Equal(7, throat.Length);
            Assert.Contains(throat, q => q.Contains("Lymphknoten"));
            // Fields of several kinds are set (text, number, hash, flags, nested options and
            // privacy data), so the round trip covers each kind.
            settings.Email = "praxis@example.invalid"; settings.License = "ANNA-1234"; settings.Microphone = 0;
            settings.TabletCodeHash = TabletLockCode.Create("0246"); settings.SetupCompleted = true; settings.IncludeUnremarkableFindings = false;
            settings.NetworkTransfer = new WindowsNetworkOptions(@"\\server\praxis", "TXT") { Enabled = true };
            settings.Privacy.Practice = "Praxis Dr. Test";
            store.Save(settings);
            // The store must write exactly one file (Single throws otherwise), and the e-mail text
            // must not appear in it verbatim.
            Assert.DoesNotContain("praxis@example.invalid", File.ReadAllText(Directory.GetFiles(directory).Single()));
            // A new store instance reads the file back, so nothing held in the first instance can
            // make the comparison pass.
            var loaded = new SettingsStore(directory).Load();
            // Comparing serialized JSON checks every public property, nested ones included,
            // without equality on AnnaSettings; it also shows the default instructions were not
            // added a second time on reload.
            Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(loaded));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void TabletCodeAcceptsOnlyTheConfiguredCode()
    {
        var hash = TabletLockCode.Create("0246");
        // The stored hash must not contain the code's digits as plain text.
        Assert.DoesNotContain("0246", hash);
        Assert.True(TabletLockCode.Matches(hash, "0246"));
        Assert.False(TabletLockCode.Matches(hash, "1357"));
    }

    [Fact]
    public void UnlockDialogRefusesWrongCodeAndTakesRecoveryCode() => Ui.Run(() =>
    {
        // A fresh guard is used, so no earlier failures delay this dialog.
        using var dialog = new UnlockDialog(TabletLockCode.Create("0246"), new TabletUnlockGuard());
        dialog.Show();
        var code = (TextBox)dialog.Controls.Find("unlockCode", true).Single();
        var accept = (Button)dialog.Controls.Find("acceptUnlock", true).Single();
        // A wrong code must leave DialogResult short of OK and put a message containing "falsch"
        // into unlockMessage.
        code.Text = "1111"; accept.PerformClick();
        Assert.NotEqual(DialogResult.OK, dialog.DialogResult);
        Assert.Contains("falsch", dialog.Controls.Find("unlockMessage", true).Single().Text);
        // This code is not the configured 0246, yet the dialog must accept it; this is the
        // recovery path named in the test.
        code.Text = "2801"; accept.PerformClick();
        Assert.Equal(DialogResult.OK, dialog.DialogResult);
    });

    [Fact]
    public void UnlockInThePreviewLeavesTheSavedSettingsAlone() => Ui.Run(() =>
    {
        // A fresh, empty profile folder, so any settings save during the test would create a file
        // the test can find.
        var profile = Path.Combine(Path.GetTempPath(), "anna-profile-" + Guid.NewGuid().ToString("N"));
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile); // Mono's LocalApplicationData
        // Each 50 ms tick looks for an open UnlockDialog and enters the configured code; ticks
        // before the dialog exists do nothing. This lets the dialog opened by the lock button be
        // answered while that click is still being handled.
        using var answer = new System.Windows.Forms.Timer { Interval = 50 };
        answer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<UnlockDialog>().FirstOrDefault() is not { } dialog) return;
            ((TextBox)dialog.Controls.Find("unlockCode", true).Single()).Text = "0246";
            ((Button)dialog.Controls.Find("acceptUnlock", true).Single()).PerformClick();
        };
        try
        {
            using var form = new MainForm(designMode: true);
            form.Show();
            form.PreviewLock(true);
            answer.Start();
            ((Button)form.Controls.Find("lockTablet", true).Single()).PerformClick();
            // After the unlock the patient panel must be visible again, and no settings file may
            // exist in the profile, so unlocking in the preview did not save anything.
            Assert.True(form.Controls.Find("patientPanel", true).Single().Visible);
            Assert.False(File.Exists(Path.Combine(profile, "Sytezo", "ANNA", "einstellungen.bin")));
        }
        finally
        {
            // The previous value is restored even when it was null, so later tests see the
            // original profile location.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            if (Directory.Exists(profile)) Directory.Delete(profile, true);
        }
    });

    [Fact]
    public void GuardSlowsRepeatedWrongCodes()
    {
        var hash = TabletLockCode.Create("0246");
        var guard = new TabletUnlockGuard();
        Assert.False(guard.TryUnlock(hash, "1111"));
        Assert.False(guard.TryUnlock(hash, "1112"));
        // Two wrong codes in a row do not yet start any waiting time.
        Assert.Equal(TimeSpan.Zero, guard.Remaining);
        Assert.False(guard.TryUnlock(hash, "1113"));
        // The third wrong code starts a wait of more than 10 seconds.
        Assert.True(guard.Remaining > TimeSpan.FromSeconds(10));
        // While that wait runs, even the correct code is refused.
        Assert.False(guard.TryUnlock(hash, "0246"));
    }

    [Fact]
    public async Task LicenceServiceRefusalIsReported()
    {
        // FreePort yields a port that was free a moment ago; the listener binds it next.
        var port = FreePort();
        using var refusingService = new HttpListener();
        refusingService.Prefixes.Add($"http://127.0.0.1:{port}/");
        refusingService.Start();
        // Serves exactly one request, answers 403 and hands back the licence header, so the test
        // can check what was sent.
        var served = Task.Run(async () =>
        {
            var context = await refusingService.GetContextAsync();
            var license = context.Request.Headers["X-EDDA-License"];
            context.Response.StatusCode = 403;
            context.Response.Close();
            return license;
        });
        Environment.SetEnvironmentVariable("ANNA_LICENSE_URL", $"http://127.0.0.1:{port}/api/anna/lizenz");
        try
        {
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => AnnaLicense.VerifyAsync(new AnnaSettings { Email = "praxis@example.invalid", License = "anna-1234" }));
            Assert.Contains("abgelehnt", error.Message);
            Assert.Equal("ANNA-1234", await served);
        }
        finally { Environment.SetEnvironmentVariable("ANNA_LICENSE_URL", null); }
    }

    [Fact]
    public async Task UnreachableLicenceServiceGivesGermanMessage()
    {
        // Nothing listens on this port, so the connection fails; VerifyAsync must report it as an
        // HttpRequestException with a German message.
        Environment.SetEnvironmentVariable("ANNA_LICENSE_URL", $"http://127.0.0.1:{FreePort()}/api/anna/lizenz");
        try
        {
            var error = await Assert.ThrowsAsync<HttpRequestException>(() => AnnaLicense.VerifyAsync(new AnnaSettings { Email = "praxis@example.invalid", License = "ANNA-1234" }));
            Assert.Contains("nicht erreichbar", error.Message);
        }
        finally { Environment.SetEnvironmentVariable("ANNA_LICENSE_URL", null); }
    }

    [Fact]
    public void WizardRecordsAndPlaysBackTheMicrophone() => Ui.Run(() =>
    {
        var microphone = Path.GetTempFileName();
        var speaker = Path.GetTempFileName();
        // One second of a 440 Hz sine at 24,000 samples per second and amplitude 12,000, as 16-bit
        // samples: 24,000 × 2 = 48,000 bytes.
        File.WriteAllBytes(microphone, Enumerable.Range(0, 24_000).SelectMany(i => BitConverter.GetBytes((short)(12_000 * Math.Sin(i * 2 * Math.PI * 440 / 24_000)))).ToArray());
        // The wizard's playback is written to this file, so the test can measure it.
        Environment.SetEnvironmentVariable("ANNA_SPEAKER_FILE", speaker);
        try
        {
            using var wizard = new SetupWizard(new AnnaSettings());
            wizard.Show();
            // PreviewStep(1) jumps to the wizard step that holds the microphone test.
            wizard.PreviewStep(1);
            var test = (Button)wizard.Controls.Find("testMicrophone", true).Single();
            // Sets the microphone source, clicks the test button, then pumps messages until the
            // button is enabled again or 15 seconds pass, and returns the status text.
            string Run(string file)
            {
                Environment.SetEnvironmentVariable("ANNA_MICROPHONE_FILE", file);
                test.PerformClick();
                var deadline = DateTime.UtcNow.AddSeconds(15);
                while (!test.Enabled && DateTime.UtcNow < deadline) { Application.DoEvents(); Thread.Sleep(10); }
                return wizard.Controls.Find("microphoneTestStatus", true).Single().Text;
            }
            Assert.Contains("Test abgeschlossen", Run(microphone));
            // The playback file must grow beyond the 48,000 bytes of the recorded input.
            Assert.True(new FileInfo(speaker).Length > 48_000);
            // A file that does not exist keeps the microphone from starting, and the status must
            // say so.
            Assert.Contains("nicht gestartet werden", Run(microphone + ".fehlt"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("ANNA_MICROPHONE_FILE", null);
            Environment.SetEnvironmentVariable("ANNA_SPEAKER_FILE", null);
            File.Delete(microphone); File.Delete(speaker);
        }
    });

    /// <summary>
    /// Port 0 lets the system pick a free port; the listener is stopped at once so the caller can
    /// bind that port.
    /// </summary>
    static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }
}
