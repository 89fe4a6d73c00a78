/*
 * Checks an email and license number against a remote license service and returns the service's
 * message on approval. VerifyAsync first checks its input locally, then sends a GET request with
 * the credentials in headers. Refusing status codes and a missing or non-true "valid" field map to
 * one refusal text. Network and timeout failures are rethrown with user-facing text. Every outcome
 * other than a JSON body whose "valid" is true ends in an exception.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace ANNA;

/// Fragt den Sytezo-Lizenzdienst, ob Email und ANNA-Lizenznummer gültig sind. Ohne Zusage des Dienstes gibt es keine Freigabe.
public static class AnnaLicense
{
    public const string Endpoint = "https://www.sytezo.de/api/anna/lizenz";
    const string Refused = "Die ANNA-Lizenz wurde abgelehnt. Bitte Email, Lizenznummer und Laufzeit im Sytezo-Benutzerkonto prüfen.";
    /// <summary>
    /// One client is shared by all checks. A request that runs longer than 15 seconds surfaces as a
    /// TaskCanceledException, which is caught below.
    /// </summary>
    static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// ANNA_LICENSE_URL zeigt auf einen anderen Lizenzdienst (z. B. eine Testumgebung auf diesem Rechner).
    static string Address => Environment.GetEnvironmentVariable("ANNA_LICENSE_URL") is { Length: > 0 } address ? address : Endpoint;

    public static async Task<string> VerifyAsync(AnnaSettings settings)
    {
        // For example, " anna-123 " passes because the value is trimmed and the case ignored; it
        // is then sent upper-cased as "ANNA-123".
        if (!settings.License.Trim().StartsWith("ANNA-", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(settings.Email))
            throw new InvalidOperationException("ANNA-Lizenz fehlt. Bitte Email und ANNA-Lizenznummer eintragen.");
        using var request = new HttpRequestMessage(HttpMethod.Get, Address);
        request.Headers.Add("X-Sytezo-Product", "anna");
        // The email is sent as Base64 of its UTF-8 bytes, so non-ASCII characters still fit into a
        // header value.
        request.Headers.Add("X-EDDA-Email", Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.Email.Trim())));
        request.Headers.Add("X-EDDA-License", settings.License.Trim().ToUpperInvariant());
        request.Headers.Add("X-EDDA-Request-Id", Guid.NewGuid().ToString("N"));
        HttpResponseMessage response;
        try { response = await http.SendAsync(request); }
        catch (HttpRequestException error) { throw new HttpRequestException("Der Sytezo-Lizenzdienst ist nicht erreichbar. Bitte Internetverbindung prüfen.", error); }
        catch (TaskCanceledException) { throw new TaskCanceledException("Der Sytezo-Lizenzdienst antwortet nicht. Bitte später erneut prüfen."); }
        using (response)
        {
            // These four codes count as a definite refusal. Any other failing status is reported
            // as a service error with its number.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.PaymentRequired or HttpStatusCode.Forbidden or HttpStatusCode.NotFound)
                throw new InvalidOperationException(Refused);
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"Der Sytezo-Lizenzdienst meldet einen Fehler ({(int)response.StatusCode}). Bitte später erneut prüfen.");
            try
            {
                using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                // Only the JSON literal true counts; the string "true" or the number 1 is refused.
                if (!answer.RootElement.TryGetProperty("valid", out var valid) || valid.ValueKind != JsonValueKind.True)
                    throw new InvalidOperationException(Refused);
                return answer.RootElement.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String ? message.GetString()! : "ANNA-Lizenz ist gültig.";
            }
            catch (JsonException) { throw new InvalidOperationException("Ungültige Antwort des Sytezo-Lizenzdienstes."); }
        }
    }
}
