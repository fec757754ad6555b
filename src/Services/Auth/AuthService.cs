using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace EvriTro.Services.Auth;

/// <summary>
/// Orchestrates the desktop device-code sign-in: owns the Firebase id/refresh tokens
/// (in memory for the session; only the uid and refresh token are persisted), drives the
/// sign-in via <see cref="DeviceCodeFlowService"/>, and refreshes via <see cref="FirebaseTokenClient"/>.
///
/// Sign-in is a browser round-trip: we call <c>device/issue</c>, present the code (UI owns
/// that via <see cref="IDeviceCodePresenter"/>), and poll <c>device/poll</c> until the
/// browser flow authorizes; we then exchange the returned Firebase custom token for an
/// id/refresh pair via <see cref="FirebaseTokenClient.SignInWithCustomTokenAsync"/>.
///
/// Concurrency: session changes and refreshes serialize on one gate so concurrent callers
/// share a single refresh.
/// </summary>
public sealed class AuthService : IAuthService
{
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromMinutes(5);

    private readonly FirebaseTokenClient _tokenClient;
    private readonly TokenStore _tokenStore;
    private readonly DeviceCodeFlowService _deviceFlow;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    private volatile AuthSession? _session;
    private volatile string? _displayName;

    public AuthService(
        FirebaseTokenClient? tokenClient = null,
        TokenStore? tokenStore = null,
        DeviceCodeFlowService? deviceFlow = null)
    {
        _tokenClient = tokenClient ?? new FirebaseTokenClient();
        _tokenStore = tokenStore ?? new TokenStore();
        _deviceFlow = deviceFlow ?? new DeviceCodeFlowService();
    }

    public bool IsSignedIn => _session is not null;

    public string? CurrentUid => _session?.Uid;

    public string? CurrentDisplayName => _displayName;

    public event EventHandler? StateChanged;

    /// <summary>
    /// Refresh-token persistence failed; the user is still signed in for this session but
    /// may be signed out on the next launch.
    /// </summary>
    public event EventHandler? SessionPersistenceFailed;

    /// <summary>
    /// Restores a previous session from the protected refresh token. We don't cache the
    /// id token here, so restore always refreshes.
    ///
    /// Returns <c>false</c> (and clears any bad stored token) when there's nothing to
    /// restore or the refresh token was rejected outright — the caller treats both as
    /// "signed out". A transient failure also returns <c>false</c> for this attempt but
    /// leaves the stored token in place for the next session. <c>true</c> means we have
    /// an in-memory session.
    /// </summary>
    public async Task<bool> TryRestoreAsync(CancellationToken ct = default)
    {
        var acquired = false;
        try
        {
            await _refreshLock.WaitAsync(ct);
            acquired = true;

            if (_session is not null) return true;

            var persisted = _tokenStore.Load();
            if (persisted is null) return false;

            var result = await _tokenClient.RefreshAsync(persisted.RefreshToken, ct);
            ApplyRefresh(result, persisted.Uid);
            Log.Information("Restored auth session for uid {Uid}", CurrentUid);
            return true;
        }
        catch (FirebaseRefreshRejectedException rejected)
        {
            // Genuine sign-out — stop retrying a dead token.
            Log.Information(rejected, "Stored refresh token rejected on restore; clearing");
            _tokenStore.Clear();
            return false;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as "signed out"; the stored token remains in place.
            return false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Session restore failed; staying signed out");
            return false;
        }
        finally
        {
            if (acquired) _refreshLock.Release();
        }
    }

    /// <summary>
    /// Runs the browser device-code sign-in. The <paramref name="presenter"/> is given the
    /// code/URL as soon as the server issues them; polling continues until the user finishes
    /// (or the code expires, in which case <see cref="DeviceCodeExpiredException"/> is thrown).
    /// </summary>
    public async Task SignInAsync(IDeviceCodePresenter presenter, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(presenter);

        var authorization = await _deviceFlow.AuthorizeAsync(presenter, ct);
        var result = await _tokenClient.SignInWithCustomTokenAsync(authorization.CustomToken, ct);

        await _refreshLock.WaitAsync(ct);
        try
        {
            SetSession(new AuthSession(
                authorization.Uid,
                result.IdToken,
                result.RefreshToken,
                result.IdTokenExpiresAtUtc));
            Persist();
        }
        finally
        {
            _refreshLock.Release();
        }

        Log.Information("Signed in as uid {Uid}", CurrentUid);
    }

    /// <summary>Clears the session and the stored refresh token; returns whether the stored token was removed.</summary>
    public async Task<bool> SignOutAsync()
    {
        await _refreshLock.WaitAsync();
        bool removed;
        try { removed = ClearSession(); }
        finally { _refreshLock.Release(); }

        if (removed) Log.Information("Signed out");
        else Log.Error("Sign-out cleared the in-memory session but could not remove the stored token; it may be re-read on the next launch.");
        return removed;
    }

    /// <summary>Returns a fresh id token if the current one is near expiry, else the cached one.</summary>
    public async Task<string?> GetValidIdTokenAsync(CancellationToken ct = default)
    {
        var session = _session;
        if (session is null) return null;
        if (!session.IsIdTokenStale(DateTime.UtcNow, RefreshMargin)) return session.IdToken;

        await _refreshLock.WaitAsync(ct);
        try
        {
            session = _session;
            if (session is null) return null;
            if (!session.IsIdTokenStale(DateTime.UtcNow, RefreshMargin)) return session.IdToken;
            return await RefreshUnderLockAsync(ct, reuseValidTokenOnTransientFailure: true);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    /// <summary>
    /// Forces a refresh regardless of the cached id token's expiry.
    /// </summary>
    public async Task<string?> ForceRefreshIdTokenAsync(CancellationToken ct = default)
    {
        if (_session is null) return null;

        await _refreshLock.WaitAsync(ct);
        try
        {
            return await RefreshUnderLockAsync(ct, reuseValidTokenOnTransientFailure: false);
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    // ---------- refresh (caller MUST hold _refreshLock) ----------

    private async Task<string?> RefreshUnderLockAsync(
        CancellationToken ct, bool reuseValidTokenOnTransientFailure)
    {
        var current = _session;
        if (current is null) return null;

        try
        {
            var result = await _tokenClient.RefreshAsync(current.RefreshToken, ct);
            ApplyRefresh(result, current.Uid);
            return _session?.IdToken;
        }
        catch (FirebaseRefreshRejectedException rejected)
        {
            // Genuinely bad/expired refresh token — sign out.
            Log.Warning(rejected, "Refresh token rejected; signing out");
            ClearSession();
            return null;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Transient (network down, backend blip). Keep the session and its refresh
            // token; let the caller retry later.
            Log.Warning(ex, "Token refresh failed transiently");
            if (reuseValidTokenOnTransientFailure)
            {
                var session = _session;
                if (session is not null && DateTime.UtcNow < session.IdTokenExpiresAtUtc) return session.IdToken;
            }
            return null;
        }
    }

    private void ApplyRefresh(FirebaseTokenResult result, string? knownUid)
    {
        SetSession(new AuthSession(
            result.Uid ?? knownUid,
            result.IdToken,
            result.RefreshToken,
            result.IdTokenExpiresAtUtc));
        Persist();
    }

    // ---------- private helpers (no lock management — callers handle it) ----------

    private void Persist()
    {
        var session = _session;
        if (session is null) return;

        if (_tokenStore.Save(new PersistedAuth { Uid = session.Uid, RefreshToken = session.RefreshToken }))
            return;

        // Never leave a superseded token usable for silent restore after a failed save.
        if (_tokenStore.Clear())
            Log.Error("Failed to persist auth token; cleared stale state (auto-login lost for this restart).");
        else
            Log.Error("Failed to persist auth token AND clear stale state; a previous session may be restored on the next launch.");
        SessionPersistenceFailed?.Invoke(this, EventArgs.Empty);
    }

    private void SetSession(AuthSession session)
    {
        var wasSignedIn = _session is not null;
        var prevUid = _session?.Uid;
        var prevName = _displayName;

        _session = session;

        var (nickname, displayName) = IdTokenClaims.ReadDisplayClaims(session.IdToken);
        _displayName = nickname ?? displayName;

        if (!wasSignedIn || prevUid != session.Uid || prevName != _displayName) RaiseStateChanged();
    }

    private bool ClearSession()
    {
        var wasSignedIn = _session is not null;
        _session = null;
        _displayName = null;
        var cleared = _tokenStore.Clear();
        if (wasSignedIn) RaiseStateChanged();
        return cleared;
    }

    private void RaiseStateChanged() => StateChanged?.Invoke(this, EventArgs.Empty);
}
