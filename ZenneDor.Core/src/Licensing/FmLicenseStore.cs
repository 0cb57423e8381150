/*
 * Keeps the device's licence state and moves it through activation, trial, refresh and
 * deactivation against the licence server. Every public operation goes through RunAsync, which
 * lets one run at a time and turns failures into LastError, RetryNotBefore or a stored denial. It
 * raises Changed when the run ends. Tokens are checked by the validator and written through
 * Persist, which saves to the store before updating the in-memory copy. Snapshot and CanUse
 * revalidate that copy against the current clock on every read.
 */
namespace ZenneDor.Core.Licensing;

/// <summary>
/// Persist writes a denial only with the token cleared, and Commit writes a token with no denial.
/// </summary>
public sealed record FmSavedLicense(
    string InstallationId,
    string? SignedToken = null,
    string? DenialCode = null);

public sealed record FmLicenseSnapshot(
    FmLicenseMode Mode,
    VerifiedFmV2Token? Token);

/// <summary>
/// Активация, Trial, refresh и деактивация FM V2. Валидация полного JWT
/// и совпадение привязки установки происходят до commit нового токена.
/// </summary>
public sealed class FmLicenseSession
{
    /// <summary>
    /// Count of one, so checks on _saved and the writes that follow them never interleave between
    /// operations.
    /// </summary>
    private readonly SemaphoreSlim _operation = new(1);
    private readonly IFmLicenseStore _store;
    private readonly FmV3TokenValidator _validator;
    private readonly FmV2BackendClient _backend;
    private readonly TimeProvider _clock;
    private FmSavedLicense _saved;
    public event Action? Changed;

    public FmLicenseSession(
        IFmLicenseStore store,
        FmV3TokenValidator validator,
        FmV2BackendClient backend,
        TimeProvider? clock = null)
    {
        _store = store;
        _validator = validator;
        _backend = backend;
        _clock = clock ?? TimeProvider.System;
        // After this load, _saved changes only through Persist.
        _saved = store.LoadOrCreate();
        if (!FmClientBinding.IsCanonical(_saved.InstallationId))
            throw new InvalidDataException("Повреждена идентичность установки.");
    }

    public string InstallationId => _saved.InstallationId;
    public string? LastError { get; private set; }
    public DateTimeOffset? RetryNotBefore { get; private set; }

    /// <summary>
    /// No stored token and either no denial or only a deactivation, so a deactivated device may
    /// start a trial.
    /// </summary>
    public bool CanStartTrial =>
        _saved.SignedToken is null && _saved.DenialCode is null or "activation_deactivated";

    public FmLicenseSnapshot Snapshot
    {
        get
        {
            // An expiry denial alongside a token still reaches validation, so an expired trial can
            // report Free. Any other denial, or any denial with no token, returns Denied, or
            // Deactivated for a tokenless deactivation.
            bool expired =
                _saved.DenialCode is "license_expired" or "server_license_expired";
            if (_saved.DenialCode is not null && !(_saved.SignedToken is not null && expired))
                return new FmLicenseSnapshot(
                    _saved.SignedToken is null && _saved.DenialCode == "activation_deactivated"
                        ? FmLicenseMode.Deactivated : FmLicenseMode.Denied, null);
            if (_saved.SignedToken is null) return new FmLicenseSnapshot(FmLicenseMode.Free, null);
            try
            {
                // The stored token is read with its expiry allowed, so a token past ValidUntil or
                // a trial past LicenseExpiresAt still reaches the modes below.
                var token = _validator.Validate(
                    _saved.SignedToken, InstallationId, allowExpiredForRefresh: true);
                // A trial flagged expired or past LicenseExpiresAt drops to Free but keeps its
                // token. Otherwise a remaining denial gives Denied, and a token past ValidUntil
                // gives OfflineExpired before the trial or paid mode is chosen.
                bool expiredTrial = token.LicenseType == "trial" &&
                    (expired || token.LicenseExpiresAt is { } at && _clock.GetUtcNow() >= at);
                if (expiredTrial) return new FmLicenseSnapshot(FmLicenseMode.Free, token);
                if (_saved.DenialCode is not null)
                    return new FmLicenseSnapshot(FmLicenseMode.Denied, null);
                return new FmLicenseSnapshot(
                    _clock.GetUtcNow() >= token.ValidUntil ? FmLicenseMode.OfflineExpired :
                        token.LicenseType == "trial" ? FmLicenseMode.Trial : FmLicenseMode.Full,
                    token);
            }
            catch (InvalidDataException)
            {
                // A rejected token is reported as Invalid instead of throwing.
                return new FmLicenseSnapshot(FmLicenseMode.Invalid, null);
            }
        }
    }

    public bool CanUse(string capability)
    {
        FmLicenseSnapshot snapshot;
        VerifiedFmV2Token? licenseToken;
        // A capability is allowed only in Trial or Paid mode, with an entitlement for it that is
        // still unexpired at this moment.
        return (snapshot = Snapshot).Mode is FmLicenseMode.Trial or FmLicenseMode.Full &&
            (licenseToken = snapshot.Token) is not null &&
            licenseToken.HasUnexpiredEntitlement(capability, _clock.GetUtcNow());
    }

    public Task ActivateAsync(string key, string version, CancellationToken ct = default) => RunAsync(async () =>
    {
        var response = await _backend.ActivateAsync(key, version, InstallationId, ct);
        Commit(response.SignedLicenseToken);
    }, ct);

    public Task TrialAsync(string version, string? code = null, CancellationToken ct = default) =>
        RunAsync(async () =>
    {
        // Checked inside the lock, so no other operation can store a token between this test and
        // the server call.
        if (!CanStartTrial)
            throw new InvalidOperationException(
                "Сначала восстановите или проверьте сохранённую лицензию; Trial поверх неё не запускается.");
        var response = await _backend.TrialAsync(version, InstallationId, code, ct);
        var token = _validator.Validate(
            response.SignedLicenseToken, InstallationId, allowExpiredForRefresh: false);
        if (token.LicenseType != "trial") throw new InvalidDataException("Неожиданный тип Trial.");
        Commit(response.SignedLicenseToken);
    }, ct);

    public Task RefreshAsync(bool onlyIfDue = false, CancellationToken ct = default) =>
        RunAsync(async () =>
    {
        // With onlyIfDue, a stored denial, an open retry window or a NextCheck still ahead skips
        // the server call. A plain call refreshes any stored token.
        if (_saved.SignedToken is null || (onlyIfDue && _saved.DenialCode is not null)) return;
        if (onlyIfDue && RetryNotBefore is { } retry && _clock.GetUtcNow() < retry) return;
        // The stored token must pass local validation first; if it does not, the error goes to
        // LastError and nothing is sent. Its expiry is allowed: the server recovers an expired
        // offline token on refresh.
        var previous = _validator.Validate(
            _saved.SignedToken, InstallationId, allowExpiredForRefresh: true);
        if (onlyIfDue && _clock.GetUtcNow() < previous.NextCheck) return;

        var response = await _backend.RefreshAsync(_saved.SignedToken, ct);
        VerifiedFmV2Token next = _validator.Validate(
            response.SignedLicenseToken, InstallationId, allowExpiredForRefresh: false);
        // The new token must keep the same licence and activation and may not turn a paid licence
        // into a trial; otherwise the old token stays.
        if (next.LicenseId != previous.LicenseId ||
            next.ActivationId != previous.ActivationId ||
            (previous.LicenseType != "trial" && next.LicenseType == "trial"))
                throw new InvalidDataException("Ответ refresh изменил привязку лицензии.");
        Commit(response.SignedLicenseToken);
    },
        ct,
        authoritativeForSaved: true);

    public Task DeactivateAsync(CancellationToken ct = default) => RunAsync(async () =>
    {
        if (_saved.SignedToken is null) return;
        _validator.Validate(_saved.SignedToken, InstallationId, allowExpiredForRefresh: true);
        await _backend.DeactivateAsync(_saved.SignedToken, ct);
        // Локальный detach фиксируется после ответа сервера.
        Persist(new FmSavedLicense(InstallationId, null, "activation_deactivated"));
    }, ct, authoritativeForSaved: true);

    private void Commit(string token)
    {
        // Every path that stores a token passes this same check (a token from the server must be
        // current), and the new record carries no DenialCode, clearing any earlier denial.
        _validator.Validate(token, InstallationId, allowExpiredForRefresh: false);
        Persist(new FmSavedLicense(InstallationId, token));
    }

    private void Persist(FmSavedLicense state)
    {
        // If Save throws, _saved keeps its previous value.
        _store.Save(state);
        _saved = state;
    }
    private async Task RunAsync(
        Func<Task> operation, CancellationToken ct, bool authoritativeForSaved = false)
    {
        // Awaited outside the try: a wait cancelled here never took the lock, so it must not be
        // released.
        await _operation.WaitAsync(ct);
        try
        {
            await operation();
            LastError = null;
            RetryNotBefore = null;
        }
        catch (FmV2BackendException ex) when (ex.StatusCode != null && ex.ErrorCode != null)
        {
            // In each failure branch, a cancelled caller gets cancellation instead of a recorded
            // error.
            ct.ThrowIfCancellationRequested();
            string trimmed = ex.Message.Trim();
            // The server text is shown only if it has at most 80 characters and no control
            // characters. For example, 403, revoked and "Key revoked" give "Сервер отказал
            // (403/revoked: Key revoked)". Longer text becomes a fixed note, and empty text a full
            // stop.
            string safeDetail = trimmed.Length <= 80 && !trimmed.Contains('\n') &&
                trimmed.All(c => !char.IsControl(c))
                ? $": {trimmed}"
                : trimmed.Length > 0
                    ? ": ответ сервера не похож на короткое предупреждение; детали скрыты"
                    : ".";
            LastError = $"Сервер отказал ({ex.StatusCode}/{ex.Code}{safeDetail})";
            // Deactivated or revoked always clears the token, while an expiry code clears it only
            // for refresh and deactivation. A 409 license_not_found leaves as
            // InvalidOperationException after finally runs, and other codes keep the state, only
            // setting LastError.
            switch (ex.Code, ex.StatusCode)
            {
                case ("activation_deactivated" or "revoked", _):
                    Persist(new FmSavedLicense(
                        InstallationId, null, "activation_deactivated"));
                    break;
                case ("license_expired" or "server_license_expired", _):
                    if (!authoritativeForSaved) break;
                    Persist(new FmSavedLicense(
                        InstallationId, null, "license_expired"));
                    break;
                case ("license_not_found", System.Net.HttpStatusCode.Conflict):
                    throw new InvalidOperationException(
                        "Проверка уже выполнялась параллельно — повторите позднее.", ex);
            }
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidOperationException ex) when (ex.InnerException is FmV2BackendException inner && inner.StatusCode == System.Net.HttpStatusCode.Conflict)
        {
            ct.ThrowIfCancellationRequested();
            LastError = inner.Message;
        }
        catch (Exception ex) when (ex is FmV2BackendException or InvalidDataException)
        {
            ct.ThrowIfCancellationRequested();
            LastError = ex.Message;
            // Only backend errors missing a status or code reach this clause. For the two
            // throttling codes, RetryAfter is used if it lies between 1 and 3660 seconds, so 120
            // waits two minutes, while 0 or 5000 wait 3660 seconds.
            if (ex is FmV2BackendException { Code: "produce_http_429" or "produce_http_503" } bex)
            {
                const int delaySeconds = 3660;
                var retryAfter = bex.RetryAfter?.TotalSeconds is >= 1 and <= delaySeconds
                    ? bex.RetryAfter.Value.TotalSeconds
                    : delaySeconds;
                RetryNotBefore = _clock.GetUtcNow().AddSeconds(retryAfter);
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TimeoutException or TaskCanceledException)
        {
            ct.ThrowIfCancellationRequested();
            // Network failures keep the saved state and set only a generic message.
            LastError = "Сервер лицензий временно недоступен.";
        }
        catch
        {
            ct.ThrowIfCancellationRequested();
            throw;
        }
        finally
        {
            _operation.Release();
            // Raised after every run, whether it succeeded, recorded an error or threw.
            Changed?.Invoke();
        }
    }
}
