using System.Security.Cryptography;
using ZenneDor.Core.Licensing;
using ZenneDor.Index;
using ZenneDor.Stubs.LicenseServer;
using ZenneDor.Tests.Index;

namespace ZenneDor.Tests.Licensing;

/// <summary>A clock that stands still, so retry times can be compared exactly.</summary>
sealed class FixedClock(DateTimeOffset now) : TimeProvider
{
    public override DateTimeOffset GetUtcNow() => now;
}

/// <summary>
/// A session over FmLicenseStore in a temp database, a validator with a random P-256 key (no token
/// can pass it) and the backend client reaching the refusing stand-in through its HttpClient.
/// </summary>
sealed class LicensingFixture : IDisposable
{
    public const string Issuer = "https://issuer.invalid", Kid = "test-kid";
    public static readonly DateTimeOffset Now = new(2026, 3, 1, 12, 0, 0, TimeSpan.Zero);
    public static string RandomPublicPem() { using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256); return ec.ExportSubjectPublicKeyInfoPem(); }

    private readonly TempDb _temp = new();
    private readonly HttpClient _http;
    public FmLicenseStore Store { get; }
    public FmLicenseSession Session { get; }
    public int Changes { get; private set; }

    public LicensingFixture(RefusingLicenseServer server, FmSavedLicense? saved = null)
    {
        Store = new FmLicenseStore(_temp.Db, isProduction: false);
        if (saved is not null) Store.Save(saved with { InstallationId = Store.LoadOrCreate().InstallationId });
        _http = new HttpClient(server);
        var clock = new FixedClock(Now);
        Session = new FmLicenseSession(Store, new FmV3TokenValidator(Issuer, Kid, RandomPublicPem(), clock),
            new FmV2BackendClient(_http, new Uri("https://licensing.invalid/")), clock);
        Session.Changed += () => Changes++;
    }

    /// <summary>What a fresh store over the same database file reads back.</summary>
    public FmSavedLicense Reloaded() => new FmLicenseStore(new Database(_temp.File), isProduction: false).LoadOrCreate();

    public void Dispose() { _http.Dispose(); _temp.Dispose(); }
}
