/*
 * Posts licence operations as JSON to a fixed path under a checked base URL and reads at most 16
 * KiB of each reply. A non-success status becomes FmV2BackendException, which carries the HTTP
 * status, the retry delay and an error code taken only from a schema-version-2 error body. A
 * success reply must be 200 and pass FmV2TokenValidator.CheckObject against the property names for
 * that operation. It must also carry schemaVersion 2, productId "filemanager", a bounded token, a
 * non-blank correlation id and an allowed status; otherwise InvalidDataException is thrown.
 * VerifiedFmV2Token holds a checked token's data and derives the next check time and whether an
 * entitlement still holds.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenneDor.Core.Licensing;

/// <summary>Успешный ответ активации/выдачи trial.</summary>
public sealed record FmV2Response(
    string SignedLicenseToken,
    string? Status,
    string? TrialCode,
    DateTimeOffset? TrialExpiresAtUtc,
    int? OfflineGraceHours,
    string CorrelationId);
/// <summary>
/// The message includes the server code when one was parsed; callers branch on StatusCode, Code and
/// RetryAfter rather than on the text. ErrorCode is the server's code only; Code names a refusal
/// without one by its status, so a bare 429 gives "produce_http_429".
/// </summary>
public sealed class FmV2BackendException(HttpStatusCode status, string? code, TimeSpan? retryAfter)
    : Exception(code is null ? "FM license server rejected the request." : $"FM license server: {code}")
{
    public HttpStatusCode StatusCode { get; } = status;
    public string? ErrorCode { get; } = code;
    public string? Code { get; } = code ?? $"produce_http_{(int)status}";
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
/// <summary>Клиент FM-бэкенда. Никогда не принимает невалидный ответ как отказ сервера.</summary>
public sealed class FmV2BackendClient
{
    private readonly HttpClient _http; private readonly Uri _baseAddress;
    public FmV2BackendClient(HttpClient http, Uri baseAddress) : this(http, baseAddress, false) { }
    private FmV2BackendClient(HttpClient http, Uri baseAddress, bool staging)
    {
        if (!baseAddress.IsAbsoluteUri || (baseAddress.Scheme != Uri.UriSchemeHttps && !staging) ||
            baseAddress.UserInfo.Length > 0 || baseAddress.AbsolutePath != "/" || baseAddress.Query.Length > 0 ||
            baseAddress.Fragment.Length > 0) throw new ArgumentException("Нужен явно согласованный HTTPS base URL сервера FM.");
        _http = http; _baseAddress = baseAddress;
    }
    /// <summary>
    /// All arguments are checked before any request is sent, so bad input throws ArgumentException
    /// without network traffic.
    /// </summary>
    public Task<FmV2Response> ActivateAsync(string key, string version, string installation, CancellationToken ct = default)
    { Required(key, 1, 80); Identity(version, installation); return SendAsync("activate", new { licenseKey = key, appVersion = version, installationId = installation }, ct); }
    /// <summary>
    /// A null code is still sent as trialCode: null, because the anonymous object is serialized
    /// with default options.
    /// </summary>
    public Task<FmV2Response> TrialAsync(string version, string installation, string? code = null, CancellationToken ct = default)
    { Identity(version, installation); if (code is not null) Required(code, 1, 80); return SendAsync("trial", new { appVersion = version, installationId = installation, trialCode = code }, ct); }
    public Task<FmV2Response> RefreshAsync(string token, CancellationToken ct = default)
    { Required(token, 1, 8192); return SendAsync("refresh", new { token }, ct); }
    /// <summary>
    /// Completes only when the server answers 204; any other success status reaches the
    /// 200/deactivate check in SendAsync and throws InvalidDataException.
    /// </summary>
    public async Task DeactivateAsync(string token, CancellationToken ct = default)
    { Required(token, 1, 8192); await SendAsync("deactivate", new { token }, ct); }
    private async Task<FmV2Response> SendAsync(string operation, object body, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(body);
        // The body is serialized first so its size can be checked; the limit is 16 * 1024 = 16384
        // bytes.
        if (json.Length > 16 * 1024) throw new ArgumentException("Запрос лицензии слишком большой.");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, "/v2/products/filemanager/licenses/" + operation));
        request.Content = new StringContent(Encoding.UTF8.GetString(json), Encoding.UTF8, "application/json");
        // Only the headers are awaited here, so the body goes through ReadBoundedAsync instead of
        // being buffered without a limit.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // This runs before the body is read; the returned record has an empty token and
        // correlation id, and the caller discards it.
        if (operation == "deactivate" && response.StatusCode == HttpStatusCode.NoContent) return new("", null, null, null, null, "");
        var retry = response.Headers.RetryAfter?.Delta;
        // An absolute Retry-After date becomes the time left. A date 30 s ahead gives about 30 s,
        // and a past date gives zero.
        if (retry is null && response.Headers.RetryAfter?.Date is { } d)
            retry = d > DateTimeOffset.UtcNow ? d - DateTimeOffset.UtcNow : TimeSpan.Zero;
        var bytes = await ReadBoundedAsync(response.Content, ct);
        if (!response.IsSuccessStatusCode)
        {
            // The error body is parsed on a best-effort basis. If parsing fails or the schema
            // version is not 2, code stays null and the refusal is still thrown with its status
            // and delay.
            string? code = null; try { using var error = JsonDocument.Parse(bytes); FmV2TokenValidator.CheckObject(error.RootElement, ["schemaVersion", "code", "correlationId"]); if (error.RootElement.GetProperty("schemaVersion").GetInt32() == 2) code = error.RootElement.GetProperty("code").GetString(); }
            catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or FormatException or JsonException) { }
            throw new FmV2BackendException(response.StatusCode, code, retry);
        }
        // A 201 reply is rejected here, and so is any success reply to deactivate other than 204.
        if (response.StatusCode != HttpStatusCode.OK || operation == "deactivate") throw new InvalidDataException("Неожиданный ответ сервера лицензий.");
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        FmV2TokenValidator.CheckObject(root,
            operation == "trial"
                ? ["schemaVersion", "productId", "signedLicenseToken", "trialCode", "trialExpiresAtUtc", "offlineGraceHours", "correlationId"]
                : ["schemaVersion", "productId", "signedLicenseToken", "status", "correlationId"]);
        if (root.GetProperty("schemaVersion").GetInt32() != 2 || root.GetProperty("productId").GetString() != "filemanager")
            throw new InvalidDataException("Ответ лицензирования выпущен не для FM V2.");
        // A missing or null token becomes "" and fails Required, which throws ArgumentException
        // even though the value came from the server.
        var token = root.GetProperty("signedLicenseToken").GetString() ?? ""; Required(token, 1, 8192);
        var correlation = root.GetProperty("correlationId").GetString() ?? "";
        if (string.IsNullOrWhiteSpace(correlation)) throw new InvalidDataException("Нет correlationId ответа.");
        var status = operation == "trial" ? null : root.GetProperty("status").GetString();
        // Activate accepts only "success", refresh also accepts "expired_offline_token_recovered",
        // and trial has no status field.
        if (operation != "trial" && status != "success" && !(operation == "refresh" && status == "expired_offline_token_recovered")) throw new InvalidDataException("Неожиданный статус лицензирования.");
        // Trial fields are read only for trial replies; a malformed date or number throws from
        // GetDateTimeOffset or GetInt32 to the caller.
        return new(token, status,
            operation == "trial" ? root.GetProperty("trialCode").GetString() : null,
            operation == "trial" ? root.GetProperty("trialExpiresAtUtc").GetDateTimeOffset() : null,
            operation == "trial" ? root.GetProperty("offlineGraceHours").GetInt32() : null,
            correlation);
    }
    private static void Identity(string version, string installation) { Required(version, 1, 40); Required(installation, 16, 512); }
    private static void Required(string value, int min, int max)
    { if (string.IsNullOrWhiteSpace(value) || value.Length < min || value.Length > max) throw new ArgumentException("Недопустимый параметр лицензирования."); }
    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, CancellationToken ct)
    {
        using var stream = await content.ReadAsStreamAsync(ct); using var buffer = new MemoryStream(); var chunk = new byte[4096];
        while (true)
        {
            int count = await stream.ReadAsync(chunk, ct); if (count == 0) break;
            // Data is read in chunks of up to 4096 bytes; a reply of exactly 16384 bytes passes,
            // and one more byte throws.
            if (buffer.Length + count > 16 * 1024) throw new InvalidDataException("Ответ сервера лицензий слишком большой.");
            buffer.Write(chunk, 0, count);
        }
        return buffer.ToArray();
    }
}
/// <summary>Результат проверки V2-токена.</summary>
public sealed record VerifiedFmV2Token(
    Guid LicenseId,
    Guid ActivationId,
    string LicenseType,
    string InstallationIdHash,
    IReadOnlySet<string> Entitlements,
    DateTimeOffset IssuedAt,
    DateTimeOffset ValidUntil,
    DateTimeOffset RefreshAfter,
    int DeviceLimit)
{
    public DateTimeOffset? LicenseExpiresAt { get; init; }
    /// <summary>
    /// Picks the earlier time: with RefreshAfter at day 7 and ValidUntil at day 30, the next check
    /// is day 7.
    /// </summary>
    public DateTimeOffset NextCheck => RefreshAfter < ValidUntil ? RefreshAfter : ValidUntil;
    /// <summary>
    /// The comparison is strict, so at exactly ValidUntil this returns false; LicenseExpiresAt is
    /// not considered.
    /// </summary>
    public bool HasUnexpiredEntitlement(string capability, DateTimeOffset now) =>
        now < ValidUntil && Entitlements.Contains(capability);
}
