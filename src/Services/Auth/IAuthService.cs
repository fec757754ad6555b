namespace EvriTro.Services.Auth;

public interface IDeviceCodePresenter
{
    void OnCodeIssued(string userCode, string verificationUrl);
}

/// <summary>
/// Application-level sign-in state. <see cref="TryRestoreAsync"/> runs once
/// at startup. After a successful sign-in or a 401-triggered forced refresh,
/// this service is the only authority that updates the keychain.
/// </summary>
public interface IAuthService
{
    bool IsSignedIn { get; }
    string? CurrentUid { get; }
    string? CurrentDisplayName { get; }

    /// <summary>
    /// Fires on any sign-in, sign-out, or token change. Subscribers that
    /// need an always-valid token must call <see cref="GetValidIdTokenAsync"/>
    /// rather than caching the result.
    /// </summary>
    event EventHandler? StateChanged;

    /// <summary>
    /// Companion event to <see cref="StateChanged"/>: fires only when a
    /// session mutation could not be persisted to disk. A silent session
    /// loss (network flake at a bad moment, secure-storage permission flap)
    /// would otherwise leave the user signed-out on restart with no idea
    /// why — the UI layer subscribes to this so it can surface the problem.
    /// </summary>
    event EventHandler? SessionPersistenceFailed;

    /// <summary>
    /// Restore from persisted session, refreshing the ID token if needed.
    /// On failure (token revoked, network down, etc.) the session is cleared
    /// and the service enters the signed-out state.
    /// </summary>
    Task<bool> TryRestoreAsync(CancellationToken ct = default);

    /// <summary>
    /// Run the device-code flow. <paramref name="presenter"/> is invoked once
    /// the user_code is issued — typically to open the browser and show the
    /// code in a dialog. Awaiting this method blocks until polling completes
    /// (success, denial, expiry, or cancellation from the presenter).
    /// </summary>
    Task SignInAsync(IDeviceCodePresenter presenter, CancellationToken ct = default);

    /// <summary>
    /// Clears the local session and transitions the AuthService back to the signed-out state.
    /// The return value indicates whether persisting the cleared state succeeded
    /// (<c>true</c>) or failed (<c>false</c>). Callers should use this to distinguish
    /// a genuine sign-out from a "sign-out in memory only, persist failed" scenario
    /// that requires logging or an immediate retry.
    /// </summary>
    Task<bool> SignOutAsync();

    /// <summary>
    /// Returns a non-expired ID token, refreshing via the refresh_token if
    /// the stored one is stale. Returns null if signed out.
    /// </summary>
    Task<string?> GetValidIdTokenAsync(CancellationToken ct = default);

    /// <summary>
    /// Forces a refresh-token exchange regardless of the cached expiry.
    /// Used by the API client on a 401 to recover from token revocation.
    /// </summary>
    Task<string?> ForceRefreshIdTokenAsync(CancellationToken ct = default);
}
