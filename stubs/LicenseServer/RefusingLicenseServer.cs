/*
 * Stand-in for the FM licence server, which cannot be had here. It is an HttpMessageHandler that a
 * test hands to FmV2BackendClient through new HttpClient(handler), so no address is ever dialled.
 * It refuses every request in the server's schema-version-2 error form {schemaVersion, code,
 * correlationId}: the status and code follow the request as a server that knows no key, no
 * licence and no trial would answer. A test may fix the refusal instead (status, code or none,
 * Retry-After); it never answers with success and never issues a token.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ZenneDor.Stubs.LicenseServer;

public sealed class RefusingLicenseServer : HttpMessageHandler
{
    private const string LicensesPath = "/v2/products/filemanager/licenses/";
    private readonly (HttpStatusCode Status, string? Code)? _refusal;
    private readonly TimeSpan? _retryAfter;

    /// <summary>Refuses each operation as the request calls for it.</summary>
    public RefusingLicenseServer() { }

    /// <summary>Refuses every request with this status and code; a null code sends "code": null.</summary>
    public RefusingLicenseServer(HttpStatusCode status, string? code, TimeSpan? retryAfter = null)
    {
        if ((int)status < 400) throw new ArgumentOutOfRangeException(nameof(status), "Заглушка сервера лицензий только отказывает.");
        _refusal = (status, code); _retryAfter = retryAfter;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var (status, code) = _refusal ?? await RefuseAsync(request, cancellationToken);
        var body = JsonSerializer.Serialize(new { schemaVersion = 2, code, correlationId = Guid.NewGuid().ToString("N") });
        var response = new HttpResponseMessage(status)
        {
            RequestMessage = request,
            Content = new StringContent(body, Encoding.UTF8, "application/json"),
        };
        if (_retryAfter is { } delay) response.Headers.RetryAfter = new RetryConditionHeaderValue(delay);
        return response;
    }

    /// <summary>
    /// Unknown paths and methods get 404/405, a body that is not a JSON object 400. Activation
    /// knows no key, a trial is not offered, and refresh or deactivation meets a token this server
    /// never signed.
    /// </summary>
    private static async Task<(HttpStatusCode, string)> RefuseAsync(HttpRequestMessage request, CancellationToken ct)
    {
        string path = request.RequestUri?.AbsolutePath ?? "";
        if (!path.StartsWith(LicensesPath, StringComparison.Ordinal)) return (HttpStatusCode.NotFound, "not_found");
        if (request.Method != HttpMethod.Post) return (HttpStatusCode.MethodNotAllowed, "method_not_allowed");
        try
        {
            using var json = JsonDocument.Parse(request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct));
            if (json.RootElement.ValueKind != JsonValueKind.Object) return (HttpStatusCode.BadRequest, "invalid_request");
        }
        catch (JsonException) { return (HttpStatusCode.BadRequest, "invalid_request"); }
        return path[LicensesPath.Length..] switch
        {
            "activate" => (HttpStatusCode.NotFound, "license_not_found"),
            "trial" => (HttpStatusCode.Forbidden, "trial_not_available"),
            "refresh" or "deactivate" => (HttpStatusCode.Unauthorized, "invalid_token"),
            _ => (HttpStatusCode.NotFound, "not_found"),
        };
    }
}
