using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace EvriTro.Services.Auth;

/// <summary>
/// Firebase-style token service calls: exchanges the custom token from the device-code flow for an
/// id/refresh token pair, and refreshes the id token.
///
/// Failures: a refresh token the service refuses raises <see cref="FirebaseRefreshRejectedException"/>
/// (the session is dead); any other refusal or an unusable answer raises <see cref="AuthException"/>;
/// a server error (5xx, 429) raises <see cref="HttpRequestException"/> like a network failure, so
/// callers treat it as transient.
/// </summary>
public sealed class FirebaseTokenClient
{
    private const int DefaultIdTokenLifetimeSeconds = 3600;

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    // Error codes meaning the refresh token (or its user) is gone for good.
    private static readonly string[] RejectedRefreshReasons =
    [
        "INVALID_REFRESH_TOKEN",
        "TOKEN_EXPIRED",
        "USER_NOT_FOUND",
        "USER_DISABLED",
        "MISSING_REFRESH_TOKEN",
    ];

    private readonly HttpClient _httpClient;

    public FirebaseTokenClient(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>Exchanges a custom token for an id token, refresh token, expiry and uid.</summary>
    public async Task<FirebaseTokenResult> SignInWithCustomTokenAsync(string customToken, CancellationToken ct)
    {
        ArgumentException.ThrowIfNullOrEmpty(customToken);

        var request = new CustomTokenRequest { Token = customToken, ReturnSecureToken = true };
        var (status, json) = await PostAsync(
            ServerEndpoints.Resolve("https://app.devicelogin.example/v1/accounts:signInWithCustomToken"),
            JsonSerializer.Serialize(request, AuthJsonContext.Default.CustomTokenRequest),
            ct);

        if (status != HttpStatusCode.OK)
            throw new AuthException($"signInWithCustomToken failed ({(int)status} {ReadErrorCode(json) ?? "no error code"}).");

        var parsed = Parse(json, AuthJsonContext.Default.CustomTokenResponse, "signInWithCustomToken");
        return ToResult(parsed.IdToken, parsed.RefreshToken, parsed.ExpiresIn, parsed.LocalId, "signInWithCustomToken");
    }

    /// <summary>Trades the refresh token for a new id token (and the refresh token to keep).</summary>
    public async Task<FirebaseTokenResult> RefreshAsync(string refreshToken, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(refreshToken))
            throw new FirebaseRefreshRejectedException("MISSING_REFRESH_TOKEN");

        var request = new RefreshTokenRequest { GrantType = "refresh_token", RefreshToken = refreshToken };
        var (status, json) = await PostAsync(
            ServerEndpoints.Resolve("https://app.devicelogin.example/v1/token"),
            JsonSerializer.Serialize(request, AuthJsonContext.Default.RefreshTokenRequest),
            ct);

        if (status != HttpStatusCode.OK)
        {
            var code = ReadErrorCode(json);
            if (status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                && code is not null && Array.IndexOf(RejectedRefreshReasons, code) >= 0)
            {
                throw new FirebaseRefreshRejectedException(code);
            }
            throw new AuthException($"Token refresh failed ({(int)status} {code ?? "no error code"}).");
        }

        var parsed = Parse(json, AuthJsonContext.Default.RefreshTokenResponse, "token refresh");
        return ToResult(parsed.IdToken, parsed.RefreshToken, parsed.ExpiresIn, parsed.UserId, "token refresh");
    }

    /// <summary>Posts JSON; server errors become <see cref="HttpRequestException"/>, other statuses are returned.</summary>
    private async Task<(HttpStatusCode Status, string Json)> PostAsync(string url, string body, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(RequestTimeout);

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(url, content, cts.Token);
        var json = await response.Content.ReadAsStringAsync(cts.Token);

        if ((int)response.StatusCode >= 500 || response.StatusCode == HttpStatusCode.TooManyRequests)
        {
            throw new HttpRequestException(
                $"Token service answered {(int)response.StatusCode}.", null, response.StatusCode);
        }
        return (response.StatusCode, json);
    }

    private static T Parse<T>(string json, JsonTypeInfo<T> typeInfo, string call) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize(json, typeInfo)
                   ?? throw new AuthException($"{call} returned an empty response.");
        }
        catch (JsonException ex)
        {
            throw new AuthException($"{call} returned malformed JSON.", ex);
        }
    }

    private static FirebaseTokenResult ToResult(
        string? idToken, string? refreshToken, long expiresIn, string? uid, string call)
    {
        if (string.IsNullOrEmpty(idToken) || string.IsNullOrEmpty(refreshToken))
            throw new AuthException($"{call} response missing id token / refresh token.");

        if (expiresIn <= 0)
        {
            Log.Debug("{Call} response without expires_in; assuming {Seconds}s", call, DefaultIdTokenLifetimeSeconds);
            expiresIn = DefaultIdTokenLifetimeSeconds;
        }

        return new FirebaseTokenResult(
            idToken,
            refreshToken,
            DateTime.UtcNow.AddSeconds(expiresIn),
            string.IsNullOrEmpty(uid) ? null : uid);
    }

    /// <summary>
    /// The error code of a <c>{"error":{"message":"CODE"}}</c> body. Firebase may append details
    /// (<c>"TOKEN_EXPIRED : …"</c>), so only the leading code is kept. Null when absent or not JSON.
    /// </summary>
    private static string? ReadErrorCode(string json)
    {
        try
        {
            var message = JsonSerializer.Deserialize(json, AuthJsonContext.Default.TokenErrorResponse)?.Error?.Message;
            if (string.IsNullOrWhiteSpace(message)) return null;
            var end = message.IndexOfAny([' ', ':']);
            return end > 0 ? message[..end] : message.Trim();
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

// ----- wire types (snake_case via AuthJsonContext) -----

internal sealed class CustomTokenRequest
{
    public string Token { get; set; } = string.Empty;
    public bool ReturnSecureToken { get; set; }
}

internal sealed class CustomTokenResponse
{
    public string? IdToken { get; set; }
    public string? RefreshToken { get; set; }
    /// <summary>Seconds; sent as a string ("3600").</summary>
    public long ExpiresIn { get; set; }
    public string? LocalId { get; set; }
}

internal sealed class RefreshTokenRequest
{
    public string GrantType { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
}

internal sealed class RefreshTokenResponse
{
    public string? IdToken { get; set; }
    public string? RefreshToken { get; set; }
    public long ExpiresIn { get; set; }
    public string? UserId { get; set; }
}

internal sealed class TokenErrorResponse
{
    public TokenError? Error { get; set; }
}

internal sealed class TokenError
{
    public string? Message { get; set; }
}
