/*
 * Tests UpdateService's signed-manifest check, its verified download, the download dialog and the
 * install script resource. Each test instance gets its own temporary folder. Certificate creates a
 * self-signed RSA key and certificate there with openssl on first use, and Manifest signs the JSON
 * of Release with that key. Service builds an UpdateService from that certificate and a handler
 * that answers every request with fixed bytes. Dispose removes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ANNA.Tests;

// The maker's signing key cannot be had: each test makes its own key pair and certificate with the openssl CLI.
public sealed class UpdateTests : IDisposable
{
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "anna-update-" + Guid.NewGuid().ToString("N"))).FullName;
    private static readonly byte[] Msi = Encoding.ASCII.GetBytes("MSI-Paket ANNA 1.4 Build 99");
    /// <summary>
    /// Release carries the length and SHA-256 hex of the Msi bytes, so size and hash checks pass
    /// only for exactly these bytes.
    /// </summary>
    private static readonly UpdateRelease Release = new("ANNA", "1.4", 99, "https://updates.example/download/ANNA-1.4-Build99-Windows-x64.msi", Msi.Length, Hex(Msi), "Neu: Archivfilter.");

    public void Dispose() => Directory.Delete(dir, true);

    [Fact]
    public async Task SignedManifestOfNewerBuildIsAccepted()
    {
        using var service = Service(Encoding.UTF8.GetBytes(Manifest()));
        UpdateRelease offered = (await service.CheckAsync(CancellationToken.None))!;
        Assert.Equal(Release, offered);
        // With build 99, version 1.4.98 counts as older, while 1.4.99 does not.
        Assert.True(UpdateService.IsNewer(offered, new Version(1, 4, 98)));
        Assert.False(UpdateService.IsNewer(offered, new Version(1, 4, 99)));
    }

    [Fact]
    public async Task TamperedOrMalformedManifestIsRefused()
    {
        // The first manifest has its build changed after signing, so the signature no longer
        // matches, and the second is not JSON at all; both must raise CryptographicException.
        foreach (string manifest in new[] { Manifest().Replace("\"build\":99", "\"build\":100"), "<html>Wartung</html>" })
        {
            using var service = Service(Encoding.UTF8.GetBytes(manifest));
            await Assert.ThrowsAsync<CryptographicException>(() => service.CheckAsync(CancellationToken.None));
        }
    }

    [Fact]
    public async Task DownloadRefusesWrongSizeOrHashAndAcceptsTheRightFile()
    {
        using var service = Service(Msi);
        string folder = Path.Combine(dir, "download");
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(Release with { Size = Msi.Length + 1 }, folder, new Progress<int>(), CancellationToken.None));
        await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(Release with { Sha256 = Hex(new byte[1]) }, folder, new Progress<int>(), CancellationToken.None));
        Assert.Empty(Directory.GetFiles(folder));
        Assert.Equal(Msi, File.ReadAllBytes(await service.DownloadAsync(Release, folder, new Progress<int>(), CancellationToken.None)));
    }

    [Fact]
    public void DownloadDialogIsOkOnlyWithAVerifiedFile() => Ui.Run(() =>
    {
        using var service = Service(Msi);
        using (var refused = new UpdateDownloadForm(service, Release with { Sha256 = Hex(new byte[1]) }, Path.Combine(dir, "refused"), CancellationToken.None))
        using (var poll = new System.Windows.Forms.Timer { Interval = 50, Enabled = true })
        {
            // A failed download keeps the modal dialog open, so the timer closes it once Error is
            // set, letting ShowDialog return.
            poll.Tick += (_, _) => { if (refused.Error != null) refused.Close(); };
            Assert.NotEqual(DialogResult.OK, refused.ShowDialog());
            Assert.Contains("Prüfsumme", refused.Error);
            Assert.Null(refused.DownloadPath);
        }
        using var download = new UpdateDownloadForm(service, Release, Path.Combine(dir, "verified"), CancellationToken.None);
        // With a matching hash the dialog must close itself with OK and expose the path of the
        // saved file.
        Assert.Equal(DialogResult.OK, download.ShowDialog());
        Assert.Equal(Msi, File.ReadAllBytes(download.DownloadPath!));
    });

    [Fact]
    public void InstallScriptTakesTheArgumentsMainFormPasses()
    {
        string script = UpdateService.ReadResource("InstallUpdate.ps1");
        // These parameter names must appear in the script.
        Assert.All(new[] { "$ParentId", "$MsiPath", "$ExpectedHash", "$InstallFolder" }, name => Assert.Contains(name, script));
    }

    private UpdateService Service(byte[] body) => new(new Serve(body), Certificate());

    private string Certificate()
    {
        // The key and certificate are made once per test folder, valid for one day, with an
        // unencrypted key (-nodes), so openssl can sign without a passphrase.
        if (!File.Exists(Path.Combine(dir, "cert.pem"))) OpenSsl("req -x509 -newkey rsa:2048 -nodes -keyout key.pem -out cert.pem -subj /CN=ANNA-Test -days 1");
        return File.ReadAllText(Path.Combine(dir, "cert.pem"));
    }

    private string Manifest()
    {
        Certificate();
        string release = System.Text.Json.JsonSerializer.Serialize(Release, new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web));
        File.WriteAllText(Path.Combine(dir, "release.json"), release);
        OpenSsl("dgst -sha256 -sign key.pem -out release.sig release.json");
        // The manifest embeds the signed release text unchanged, next to its base64 signature.
        return $"{{\"release\":{release},\"signature\":\"{Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "release.sig")))}\"}}";
    }

    private void OpenSsl(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("openssl", arguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true })!;
        // Standard error is read to the end before waiting, so a full pipe cannot stall openssl.
        process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.Equal(0, process.ExitCode);
    }

    private static string Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        // Upper-case hex without dashes, as Release and the tampered cases carry it.
        return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "");
    }

    /// <summary>
    /// Ignores the request and returns the same body for every URL.
    /// </summary>
    private sealed class Serve(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }
}
