using ZenneDor.Core.Licensing;
using ZenneDor.Index;
using ZenneDor.Tests.Index;

namespace ZenneDor.Tests.Licensing;

public class FmLicenseStoreTests
{
    [Fact]
    public void LoadOrCreate_KeepsOneCanonicalIdentity_AndSaveRoundTrips_PerEnvironment()
    {
        using var temp = new TempDb();
        var staging = new FmLicenseStore(temp.Db, isProduction: false);
        var first = staging.LoadOrCreate();
        Assert.True(FmClientBinding.IsCanonical(first.InstallationId));
        Assert.Equal(new FmSavedLicense(first.InstallationId), first);
        Assert.Equal(first, staging.LoadOrCreate());

        var saved = new FmSavedLicense(first.InstallationId, "a.b.c", "license_expired");
        staging.Save(saved);
        Assert.Equal(saved, new FmLicenseStore(new Database(temp.File), isProduction: false).LoadOrCreate());
        staging.Save(new FmSavedLicense(first.InstallationId, null, "activation_deactivated"));
        Assert.Equal(new FmSavedLicense(first.InstallationId, null, "activation_deactivated"), staging.LoadOrCreate());

        var production = new FmLicenseStore(new Database(temp.File), isProduction: true).LoadOrCreate();
        Assert.True(FmClientBinding.IsCanonical(production.InstallationId));
        Assert.NotEqual(first.InstallationId, production.InstallationId);
        Assert.Null(production.SignedToken);
        Assert.Null(production.DenialCode);
    }
}
