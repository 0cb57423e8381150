/*
 * Verifies compact three-part ES256 licence tokens against one fixed P-256 key and issuer, and
 * turns their claims into a VerifiedFmV2Token. FmV2TokenValidator.Validate accepts unbound
 * schema-2 tokens. FmV3TokenValidator first checks the installation identity, then calls
 * ValidateBound, which requires schema 3 and a clientBinding digest equal to
 * FmClientBinding.Digest of that identity. Both paths run ValidateCore, which checks the size, the
 * header, the signature, then the payload members, claims, binding, time window and entitlements,
 * in that order. Every rejection surfaces as InvalidDataException, and the injected TimeProvider
 * is the only clock consulted.
 */
using System.Buffers.Binary;
using System.Collections.Frozen;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenneDor.Core.Licensing;

public enum FmLicenseMode { Free, Full, Trial, OfflineExpired, Invalid, Denied, Deactivated }

/// <summary>Строгий верификатор FM V2 с фиксированным публичным P-256 ключом и issuer.</summary>
public sealed class FmV2TokenValidator
{
    public const string ProductId = "filemanager";
    /// <summary>
    /// _publicPem holds the key re-exported as SubjectPublicKeyInfo PEM, so each validation imports
    /// one normalised form whatever PEM form the caller supplied.
    /// </summary>
    private readonly string _issuer, _kid, _publicPem; private readonly TimeProvider _clock;
    /// <summary>
    /// Fails fast on blank settings or a non-P-256 key, so a misconfigured validator cannot be
    /// built; PEM parse errors here escape as the library's own exceptions, not
    /// InvalidDataException.
    /// </summary>
    public FmV2TokenValidator(string issuer, string trustedKeyId, string publicPem, TimeProvider? clock = null)
    {
        if (string.IsNullOrWhiteSpace(issuer) || string.IsNullOrWhiteSpace(trustedKeyId) || string.IsNullOrWhiteSpace(publicPem)) throw new ArgumentException("Для проверки нужны согласованные issuer, kid и публичный PEM.");
        using ECDsa ec = ECDsa.Create(); ec.ImportFromPem(publicPem);
        ECParameters p = ec.ExportParameters(false);
        if (p.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value) throw new ArgumentException("V2 требует публичный ключ P-256.");
        _issuer = issuer; _kid = trustedKeyId; _publicPem = ec.ExportSubjectPublicKeyInfoPem(); _clock = clock ?? TimeProvider.System;
    }
    public VerifiedFmV2Token Validate(string token, bool allowExpiredForRefresh = false) => ValidateCore(token, null, allowExpiredForRefresh);
    /// <summary>
    /// A bound call switches the expected schemaVersion from 2 to 3 and makes clientBinding a
    /// required member.
    /// </summary>
    internal VerifiedFmV2Token ValidateBound(string token, string installationId, bool allowExpiredForRefresh) => ValidateCore(token, installationId, allowExpiredForRefresh);
    private VerifiedFmV2Token ValidateCore(string token, string? installationId, bool allowExpiredForRefresh)
    {
        try
        {
            // The length cap runs before any decoding or JSON parsing.
            if (string.IsNullOrWhiteSpace(token) || token.Length > 8192) throw Invalid();
            string[] parts = token.Split('.'); if (parts.Length != 3) throw Invalid();
            using JsonDocument h = JsonDocument.Parse(Decode(parts[0]));
            CheckObject(h.RootElement, ["alg", "typ", "kid"]);
            if (Text(h.RootElement, "alg") != "ES256" || Text(h.RootElement, "typ") != "OL-LICENSE-V2" || !string.Equals(Text(h.RootElement, "kid"), _kid, StringComparison.Ordinal)) throw Invalid();
            // Only after the signature check is the payload parsed, so unsigned claims are never
            // interpreted.
            byte[] signature = Decode(parts[2]); using ECDsa ec = ECDsa.Create(); ec.ImportFromPem(_publicPem);
            // The signature covers the ASCII of the raw encoded header and payload text, not
            // re-serialised JSON; 64 bytes is r and s at 32 bytes each for P-256.
            if (signature.Length != 64 || !ec.VerifyData(Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw Invalid();
            using JsonDocument d = JsonDocument.Parse(Decode(parts[1])); JsonElement p = d.RootElement;
            // CheckObject requires an exact member count, so every listed claim is mandatory,
            // including licenseExpiresAt, which may hold JSON null.
            string[] allowedPayload = installationId is null
                ? ["schemaVersion", "aud", "iss", "sub", "productId", "edition", "licenseType", "entitlements", "licenseExpiresAt", "deviceLimit", "status", "activationId", "installationIdHash", "iat", "exp", "refreshAfter", "offlineGraceHours"]
                : ["schemaVersion", "aud", "iss", "sub", "productId", "edition", "licenseType", "entitlements", "licenseExpiresAt", "deviceLimit", "status", "activationId", "installationIdHash", "iat", "exp", "refreshAfter", "offlineGraceHours", "clientBinding"];
            CheckObject(p, allowedPayload);
            if (p.GetProperty("schemaVersion").GetInt32() != (installationId is null ? 2 : 3) || !string.Equals(Text(p, "aud"), ProductId, StringComparison.Ordinal) || !string.Equals(Text(p, "productId"), ProductId, StringComparison.Ordinal) || !string.Equals(Text(p, "iss"), _issuer, StringComparison.Ordinal) || Text(p, "status") != "active") throw Invalid();
            Guid subject = p.GetProperty("sub").GetGuid(), activation = p.GetProperty("activationId").GetGuid();
            if (subject == Guid.Empty || activation == Guid.Empty) throw Invalid();
            // installationIdHash must be uppercase hex, unlike the lowercase clientBinding digest
            // checked below.
            string idHash = Text(p, "installationIdHash"); if (!Regex.IsMatch(idHash, "^[A-F0-9]{64}$")) throw Invalid();
            string licenseTypeValue = Text(p, "licenseType"), editionValue = Text(p, "edition");
            if (installationId is not null)
            {
                if (editionValue != "pro") throw Invalid();
                JsonElement binding = p.GetProperty("clientBinding"); CheckObject(binding, ["version", "algorithm", "installationIdSha256"]);
                // Both digests are lowercase 64-character hex, so comparing their ASCII bytes in
                // fixed time is an exact string match.
                string digest = Text(binding, "installationIdSha256"); if (binding.GetProperty("version").GetInt32() != 1 || Text(binding, "algorithm") != "sha256" || !Regex.IsMatch(digest, "^[a-f0-9]{64}$") || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(digest), Encoding.ASCII.GetBytes(FmClientBinding.Digest(installationId)))) throw Invalid();
            }
            int deviceLimit = p.GetProperty("deviceLimit").GetInt32(), grace = p.GetProperty("offlineGraceHours").GetInt32();
            if (deviceLimit < 1 || grace < 1) throw Invalid();
            DateTimeOffset issuedAt = DateTimeOffset.FromUnixTimeSeconds(p.GetProperty("iat").GetInt64()), expires = DateTimeOffset.FromUnixTimeSeconds(p.GetProperty("exp").GetInt64()), refreshAfter = DateTimeOffset.FromUnixTimeSeconds(p.GetProperty("refreshAfter").GetInt64());
            // iat may lie up to five minutes ahead of the clock to tolerate skew; exp must be
            // after iat and refreshAfter not before it.
            if (issuedAt > _clock.GetUtcNow().AddMinutes(5) || expires <= issuedAt || refreshAfter < issuedAt) throw Invalid();
            JsonElement ale = p.GetProperty("licenseExpiresAt"); DateTimeOffset? annual = null;
            // A non-null licenseExpiresAt must be UTC and caps the effective expiry: with exp two
            // days away and licenseExpiresAt one day away, expires becomes one day away.
            if (ale.ValueKind != JsonValueKind.Null)
            {
                DateTimeOffset value = ale.GetDateTimeOffset();
                if (value.Offset != TimeSpan.Zero) throw Invalid();
                annual = value;
                if (value < expires) expires = value;
            }
            // InvalidDataException is not in the catch filter below, so this distinct expiry
            // message reaches the caller unchanged.
            if (!allowExpiredForRefresh && _clock.GetUtcNow() >= expires) throw new InvalidDataException("Срок офлайн-токена истёк. Требуется проверка сервера.");
            // A null array element becomes null here and is rejected by the next check; a
            // non-string element throws InvalidOperationException, which the catch converts.
            string[] entitlements = p.GetProperty("entitlements").EnumerateArray().Select(value => value.GetString()!).ToArray();
            if (entitlements.Any(string.IsNullOrWhiteSpace) || entitlements.Distinct(StringComparer.Ordinal).Count() != entitlements.Length) throw Invalid();
            // The returned expiry is the capped value, not the raw exp claim.
            return new VerifiedFmV2Token(subject, activation, licenseTypeValue, idHash, entitlements.Select(c => c).ToFrozenSet(StringComparer.Ordinal), issuedAt, expires, refreshAfter, deviceLimit) { LicenseExpiresAt = annual };
        }
        catch (Exception ex) when (ex is JsonException or FormatException or CryptographicException or KeyNotFoundException or InvalidOperationException or ArgumentException) { throw new InvalidDataException("Некорректный или недоверенный токен FM V2."); }
    }
    /// <summary>
    /// Requires an object whose member names are exactly the allowed set. JsonDocument keeps
    /// duplicate names, so {"alg","alg","kid"} has the right count but only two distinct names and
    /// is rejected.
    /// </summary>
    internal static void CheckObject(JsonElement root, string[] allowed)
    {
        if (root.ValueKind != JsonValueKind.Object) throw Invalid();
        string[] names = root.EnumerateObject().Select(p => p.Name).ToArray(); if (names.Length != allowed.Length || names.Distinct(StringComparer.Ordinal).Count() != names.Length || names.Any(name => !allowed.Contains(name, StringComparer.Ordinal))) throw Invalid();
    }
    /// <summary>
    /// Missing members throw KeyNotFoundException and non-string values InvalidOperationException;
    /// ValidateCore maps both to InvalidDataException.
    /// </summary>
    private static string Text(JsonElement root, string name) { string? v = root.GetProperty(name).GetString(); return v is { Length: > 0 } ? v : throw Invalid(); }
    private static InvalidDataException Invalid() => new("Некорректный или недоверенный токен FM V2.");
    /// <summary>
    /// Decodes unpadded base64url. Padding is restored as (4 - length % 4) % 4 characters: six
    /// characters get two, eight get none. A length of 1 modulo 4 makes FromBase64String throw
    /// FormatException.
    /// </summary>
    private static byte[] Decode(string part)
    {
        if (part.Length == 0 || !Regex.IsMatch(part, "^[A-Za-z0-9_-]+$")) throw Invalid();
        return Convert.FromBase64String(part.Replace('-', '+').Replace('_', '/') + new string('=', (4 - part.Length % 4) % 4));
    }
}
/// <summary>
/// Accepts only lowercase hyphenated UUID version 4 text with the RFC variant nibble, so uppercase
/// or brace forms never match.
/// </summary>
public static class FmClientBinding
{
    public static bool IsCanonical(string identity) => Regex.IsMatch(identity, "^[0-9a-f]{8}-[0-9a-f]{4}-4[0-9a-f]{3}-[89ab][0-9a-f]{3}-[0-9a-f]{12}$", RegexOptions.CultureInvariant);
    public static string Digest(string identity)
    {
        if (!IsCanonical(identity)) throw new ArgumentException("Нужен сохранённый lowercase UUIDv4 установки.");
        // SHA-256 over UTF-8 of a fixed prefix line followed by the identity, rendered as 64
        // lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("talsaza:filemanager:installation:v1\n" + identity))).ToLowerInvariant();
    }
}
/// <summary>
/// Adds the installation-identity precheck to the V2 validator and always validates in bound mode.
/// </summary>
public sealed class FmV3TokenValidator
{
    private readonly FmV2TokenValidator _signature;
    public FmV3TokenValidator(string issuer, string keyId, string publicPem, TimeProvider? clock = null) => _signature = new(issuer, keyId, publicPem, clock);
    public VerifiedFmV2Token Validate(string token, string installationId, bool allowExpiredForRefresh = false)
    {
        // Checking here gives a malformed identity its own message instead of the generic token
        // error that Digest's ArgumentException would become.
        if (!FmClientBinding.IsCanonical(installationId)) throw new InvalidDataException("Повреждена идентичность установки.");
        return _signature.ValidateBound(token, installationId, allowExpiredForRefresh);
    }
}
public interface IFmLicenseStore { FmSavedLicense LoadOrCreate(); void Save(FmSavedLicense state); }
