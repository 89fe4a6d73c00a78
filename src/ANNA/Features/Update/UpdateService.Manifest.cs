/*
 * VerifyManifest parses the manifest, checks the RSA signature over the release object with the
 * public key taken from the certificate text in publicKey, and only then deserializes the release.
 * Parse and format errors are rethrown as CryptographicException, so callers handle one exception
 * type for every invalid manifest.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ANNA;

// Manifest: { "release": { "product", "version", "build", "url", "size", "sha256", "notes" }, "signature": "<Base64>" }.
// The signature (RSA, SHA-256, PKCS#1) covers the UTF-8 bytes of the release object exactly as written in the manifest.
public sealed partial class UpdateService
{
    private UpdateRelease VerifyManifest(string json)
    {
        try
        {
            using JsonDocument manifest = JsonDocument.Parse(json);
            JsonElement release = manifest.RootElement.GetProperty("release");
            // A missing or non-string signature throws an exception that the filter below wraps.
            byte[] signature = Convert.FromBase64String(manifest.RootElement.GetProperty("signature").GetString()!);
            using X509Certificate2 certificate = new(Convert.FromBase64String(Regex.Replace(publicKey, "-----[^-]+-----", "")));
            using RSA key = certificate.GetRSAPublicKey() ?? throw new CryptographicException("Der Updateschlüssel ist kein RSA-Schlüssel.");
            // The raw text is verified, so changing whitespace or key order in the release object
            // breaks the signature.
            if (!key.VerifyData(Encoding.UTF8.GetBytes(release.GetRawText()), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                throw new CryptographicException("Die Signatur der Updateinformation ist ungültig.");
            }
            // Web defaults match the camelCase property names to the record's parameters without
            // regard to case.
            return release.Deserialize<UpdateRelease>(new JsonSerializerOptions(JsonSerializerDefaults.Web))
                ?? throw new CryptographicException("Die Updateinformation ist leer.");
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or FormatException or ArgumentException)
        {
            // The CryptographicExceptions thrown above are not in the filter and pass through with
            // their own messages.
            throw new CryptographicException("Die Updateinformation ist ungültig.", ex);
        }
    }
}
