/*
 * Tests FmLicenseSession through LicensingFixture with RefusingLicenseServer as its HTTP handler,
 * so every request fails. The tests check how each refusal and each saved licence state show up in
 * Snapshot.Mode, LastError, RetryNotBefore, CanStartTrial and CanUse, and what ends up saved when
 * the store is read again.
 */
using System.Net;
using ZenneDor.Core.Licensing;
using ZenneDor.Stubs.LicenseServer;

namespace ZenneDor.Tests.Licensing;

public class FmLicenseSessionTests
{
    [Theory]
    [InlineData("activate", "license_not_found")]
    [InlineData("trial", "trial_not_available")]
    public async Task RefusedActivationOrTrial_SetsLastError_AndKeepsFree(string operation, string code)
    {
        // With no fixed refusal, activate gets 404 "license_not_found" and trial gets 403
        // "trial_not_available".
        using var f = new LicensingFixture(new RefusingLicenseServer());
        var before = f.Store.LoadOrCreate();

        await (operation == "activate" ? f.Session.ActivateAsync("ZD-TEST-KEY", "1.0.0") : f.Session.TrialAsync("1.0.0"));

        Assert.StartsWith("Сервер отказал (", f.Session.LastError);
        Assert.Contains("/" + code, f.Session.LastError);
        Assert.Equal(FmLicenseMode.Free, f.Session.Snapshot.Mode);
        Assert.True(f.Session.CanStartTrial);
        Assert.Null(f.Session.RetryNotBefore);
        // A refusal that is not a deactivation leaves the saved licence as it was.
        Assert.Equal(before, f.Reloaded());
        Assert.Equal(1, f.Changes);
    }

    [Theory]
    [InlineData("activation_deactivated")]
    [InlineData("revoked")]
    public async Task DeactivationCode_ClearsSavedToken_AndStoresTheDenial(string code)
    {
        // The saved "token" is junk that never validates; the refusal must still clear it.
        using var f = new LicensingFixture(new RefusingLicenseServer(HttpStatusCode.Forbidden, code),
            new FmSavedLicense("", "junk.not.token"));
        // A saved token that fails validation puts the session in Invalid before any call.
        Assert.Equal(FmLicenseMode.Invalid, f.Session.Snapshot.Mode);

        await f.Session.ActivateAsync("ZD-TEST-KEY", "1.0.0");

        Assert.Contains(code, f.Session.LastError);
        var saved = f.Reloaded();
        Assert.Null(saved.SignedToken);
        // Both "activation_deactivated" and "revoked" are stored as the denial code
        // "activation_deactivated".
        Assert.Equal("activation_deactivated", saved.DenialCode);
        Assert.Equal(f.Session.InstallationId, saved.InstallationId);
        Assert.Equal(FmLicenseMode.Deactivated, f.Session.Snapshot.Mode);
        Assert.True(f.Session.CanStartTrial);
    }

    /// <summary>
    /// A Retry-After of 120 s is kept; 5000 s is capped and 0 s replaced, both giving 3660 s, as a
    /// missing header (-1) does. A "rate_limited" code or status 500 sets no retry time.
    /// </summary>
    [Theory]
    [InlineData(429, null, 120, 120)]
    [InlineData(503, null, 5000, 3660)]
    [InlineData(503, null, 0, 3660)]
    [InlineData(429, null, -1, 3660)]
    [InlineData(429, "rate_limited", 120, -1)]
    [InlineData(500, null, 120, -1)]
    public async Task Throttling_SetsRetryNotBefore_WithinBounds(int status, string? code, int retryAfter, int expectedSeconds)
    {
        using var f = new LicensingFixture(new RefusingLicenseServer((HttpStatusCode)status, code,
            retryAfter < 0 ? null : TimeSpan.FromSeconds(retryAfter)));

        await f.Session.ActivateAsync("ZD-TEST-KEY", "1.0.0");

        Assert.NotNull(f.Session.LastError);
        // The expected time is the fixture's fixed Now plus the seconds; -1 means none.
        Assert.Equal(expectedSeconds < 0 ? null : LicensingFixture.Now.AddSeconds(expectedSeconds), f.Session.RetryNotBefore);
        Assert.Equal(FmLicenseMode.Free, f.Session.Snapshot.Mode);
    }

    [Theory]
    [InlineData(null, null, FmLicenseMode.Free)]
    [InlineData("junk.not.token", null, FmLicenseMode.Invalid)]
    [InlineData(null, "activation_deactivated", FmLicenseMode.Deactivated)]
    [InlineData(null, "license_expired", FmLicenseMode.Denied)]
    [InlineData("junk.not.token", "license_expired", FmLicenseMode.Invalid)]
    public void CanUse_RefusesProCapabilities_WithoutAValidLicence(string? token, string? denial, FmLicenseMode mode)
    {
        // When a token and a denial are both saved, the token decides the mode, so the last row is
        // Invalid.
        using var f = new LicensingFixture(new RefusingLicenseServer(), new FmSavedLicense("", token, denial));

        Assert.Equal(mode, f.Session.Snapshot.Mode);
        Assert.False(f.Session.CanUse("image_editor"));
        Assert.False(f.Session.CanUse("extract_media"));
    }

    [Fact]
    public async Task Refresh_WithAnUnverifiableToken_RefusesLocally_AndKeepsIt()
    {
        using var f = new LicensingFixture(new RefusingLicenseServer(), new FmSavedLicense("", "junk.not.token"));

        // The error names the token as untrusted, so the session rejected it itself; the saved
        // token stays in place.
        await f.Session.RefreshAsync();

        Assert.Equal("Некорректный или недоверенный токен FM V2.", f.Session.LastError);
        Assert.Equal("junk.not.token", f.Reloaded().SignedToken);
    }
}
