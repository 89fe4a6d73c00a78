// SKELETON (issue 6, update): placeholder declarations so that the project compiles; replace with the real types.
namespace ANNA;
public sealed record UpdateRelease(string Product, string Version, int Build, string Url, long Size, string Sha256, string Notes);
public sealed partial class UpdateService
{
    private UpdateRelease VerifyManifest(string json) => throw new System.Security.Cryptography.CryptographicException();
}
public sealed class UpdateDownloadForm : Form
{
    public UpdateDownloadForm(UpdateService service, UpdateRelease release, string folder, CancellationToken token) { }
    public string? DownloadPath { get; private set; }
    public string? Error { get; private set; }
}
