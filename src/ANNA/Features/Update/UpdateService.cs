/*
 * Fetches a size-capped update manifest, passes its text to VerifyManifest, and downloads an
 * announced installer package into a folder while checking its address, length and SHA-256 digest.
 * Both requests share one HttpClient with a ten-minute timeout. That client follows no redirects
 * unless the caller supplies its own handler. The verification key comes from the constructor or
 * from an embedded resource. IsNewer compares a release against a running version, and Dispose
 * releases the client.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ANNA;

public sealed partial class UpdateService : IDisposable
{
    public const string ManifestUrl = "https://updates.example/download/anna-update.json";
    /// <summary>
    /// 500 MiB, that is 524,288,000 bytes, is a hard ceiling on the download regardless of the Size
    /// the release announces.
    /// </summary>
    private const long MaxPackageSize = 500L * 1024 * 1024;
    private readonly HttpClient client;
    private readonly string publicKey;

    public UpdateService(HttpMessageHandler? handler = null, string? verificationKey = null)
    {
        // Redirects are disabled only for the default handler; a handler passed in keeps whatever
        // redirect behaviour it has.
        client = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        {
            Timeout = TimeSpan.FromMinutes(10)
        };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"ANNA/{AppVersion.Release}.{AppVersion.Build}");
        // The resource is read eagerly, so a missing key resource makes the constructor throw
        // InvalidDataException.
        publicKey = verificationKey ?? ReadResource("update-public.pem");
    }

    internal static string ReadResource(string name)
    {
        using Stream stream = typeof(UpdateService).Assembly.GetManifestResourceStream("ANNA.Assets." + name)
            ?? throw new InvalidDataException("Update-Ressource fehlt.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }

    public static bool IsNewer(UpdateRelease release, Version current)
    {
        // Version.Parse throws on a malformed string. Only Major and Minor come from it; the third
        // component is release.Build. For example, "2.3" with Build 15 against a current 2.3.14
        // gives 2.3.15 > 2.3.14, so the result is true. An unset current.Build is -1 and is
        // clamped to 0.
        Version offered = Version.Parse(release.Version);
        return new Version(offered.Major, offered.Minor, release.Build) > new Version(current.Major, current.Minor, Math.Max(0, current.Build));
    }

    public async Task<UpdateRelease?> CheckAsync(CancellationToken token)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The manifest request stops at 20 seconds or when the caller cancels, whichever comes
        // first.
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        using HttpResponseMessage response = await client.GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        response.EnsureSuccessStatusCode();
        // When Content-Length is absent the comparison is false, so chunked responses are capped
        // only by the loop below.
        if (response.Content.Headers.ContentLength > 64 * 1024)
        {
            throw new InvalidDataException("Updateinformation ist zu groß.");
        }
        using Stream stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        using MemoryStream buffer = new();
        byte[] bytes = new byte[4096];
        int read;
        while ((read = await stream.ReadAsync(bytes, timeout.Token)) > 0)
        {
            // The limit is checked before writing, so the buffer never holds more than 65,536
            // bytes.
            if (buffer.Length + read > 64 * 1024)
            {
                throw new InvalidDataException("Updateinformation ist zu groß.");
            }
            await buffer.WriteAsync(bytes.AsMemory(0, read), timeout.Token);
        }
        return VerifyManifest(Encoding.UTF8.GetString(buffer.ToArray()));
    }

    public async Task<string> DownloadAsync(UpdateRelease release, string folder, IProgress<int> progress, CancellationToken token)
    {
        // The URL must equal exactly the address built from Version and Build, so a manifest
        // cannot direct the download to any other location.
        if (release.Product != "ANNA" || release.Url != $"https://updates.example/download/ANNA-{release.Version}-Build{release.Build}-Windows-x64.msi")
        {
            throw new InvalidDataException("Unzulässige Updateadresse.");
        }
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "ANNA-Update.msi");
        bool created = false;
        try
        {
            using HttpResponseMessage response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token);
            response.EnsureSuccessStatusCode();
            // This early check applies only when the server sends a length; otherwise the loop and
            // final comparison enforce it.
            if (response.Content.Headers.ContentLength is { } expected && expected != release.Size)
            {
                throw new InvalidDataException("Die Updategröße stimmt nicht.");
            }
            using Stream input = await response.Content.ReadAsStreamAsync(token);
            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using FileStream file = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true);
            // This is set only after CreateNew succeeds, so a file that already existed, which
            // makes the open throw, is never deleted by the catch.
            created = true;
            long total = 0;
            byte[] bytes = new byte[81920];
            int read;
            while ((read = await input.ReadAsync(bytes, token)) > 0)
            {
                total += read;
                // Reaching this line with total > 0 means Size is at least 1 whenever the
                // percentage below is computed, so it cannot divide by zero.
                if (total > release.Size || total > MaxPackageSize)
                {
                    throw new InvalidDataException("Das Update ist größer als angekündigt.");
                }
                hash.AppendData(bytes, 0, read);
                await file.WriteAsync(bytes.AsMemory(0, read), token);
                // This reports an integer percentage, for example 250 of 1000 bytes gives 25.
                progress?.Report((int)(total * 100 / release.Size));
            }
            // The exact-length check catches a stream that ended early; the hex digest is compared
            // case-insensitively.
            if (total != release.Size || !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Die Prüfsumme des Updates stimmt nicht. Es wird nicht installiert.");
            }
            return path;
        }
        catch
        {
            // Any failure, including cancellation, removes the partial file before rethrowing.
            if (created) File.Delete(path);
            throw;
        }
    }

    public void Dispose() => client.Dispose();
}
