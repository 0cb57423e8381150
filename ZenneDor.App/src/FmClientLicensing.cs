/*
 * Builds the license session from two embedded resources. A JSON file gives the issuer, the key id
 * and the expected SHA-256 of the public key, and a PEM file holds the public key itself. The
 * constructor checks these settings, hashes the key's SubjectPublicKeyInfo and refuses a key whose
 * hash differs. It then joins a store over the database, a token validator and a backend client
 * that share one HttpClient, which Dispose releases.
 */
using ZenneDor.Core;
using ZenneDor.Core.Licensing;
using ZenneDor.Index;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace ZenneDor.App
{
    /// Состояние проверки в тестовом сборочном профиле.
    internal sealed class FmClientLicensing : IDisposable
    {
        public const string StartupSettingsKey =
            "licensing.fm-staging-20261014.schema3.startup.completed";
        private readonly HttpClient _http;
        public FmLicenseSession Session { get; }
        public static bool UpdatesEnabled => !FileTouchStartupState.IsReview;
        public static bool Requested => true;
        public static bool IsProduction => false;
        /// <summary>Folder for per-user state such as downloaded updates: the app's data folder.</summary>
        public static string StateDirectory => FileTouchStartupState.DataDirectory;
        public FmClientLicensing(Database db)
        {
            // In review mode the handler is FileTouchStartupState.OfflineHandler. Otherwise
            // redirects are not followed. Every request times out after 12 seconds.
            HttpMessageHandler handler = FileTouchStartupState.IsReview
                ? new FileTouchStartupState.OfflineHandler()
                : new HttpClientHandler { AllowAutoRedirect = false };
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
            using var anchors = typeof(FmClientLicensing).Assembly
                .GetManifestResourceStream("FileTouch.InternetLicensing.json")
                ?? throw new InvalidDataException("Не настроена проверка лицензии.");
            using var document = JsonDocument.Parse(anchors);
            using var resource = typeof(FmClientLicensing).Assembly
                .GetManifestResourceStream("FileTouch.InternetPublic.pem")
                ?? throw new InvalidDataException("Не настроен публичный ключ лицензии.");
            using var reader = new StreamReader(resource);
            var publicKey = reader.ReadToEnd();
            // GetProperty throws if a key is absent, and a JSON null becomes an empty string that
            // fails the check below. 64 is the length of a SHA-256 hash in hex: 32 bytes at two
            // characters each.
            var issuer = document.RootElement.GetProperty("issuer").GetString() ?? "";
            var kid = document.RootElement.GetProperty("kid").GetString() ?? "";
            var anchor = document.RootElement.GetProperty("publicKeySha256").GetString() ?? "";
            if (issuer.Length == 0 || kid.Length == 0 || anchor.Length != 64)
                throw new InvalidDataException("Не настроена проверка лицензии.");
            var client = new FmV2BackendClient(_http, new Uri("https://api.licensing.example/"));
            using var key = ECDsa.Create();
            key.ImportFromPem(publicKey);
            // This is an exact match against lowercase hex, so an anchor written in uppercase is
            // rejected. The ECDsa instance only computes this fingerprint, and the validator
            // receives the PEM text.
            var publicKeyHash = System.Convert.ToHexString(SHA256
                .HashData(key.ExportSubjectPublicKeyInfo())).ToLowerInvariant();
            if (publicKeyHash != anchor)
                throw new InvalidDataException("Неверный публичный ключ лицензии.");
            Session = new FmLicenseSession(
                new FmLicenseStore(db, isProduction: IsProduction),
                new FmV3TokenValidator(issuer, kid, publicKey),
                client);
        }
        /// <summary>
        /// The session's backend client uses this HttpClient, so the session cannot reach the
        /// backend after Dispose.
        /// </summary>
        public void Dispose() => _http.Dispose();
    }
}
