/*
 * Describes the JSON for the device-code sign-in: one POST issues a code and another polls it by
 * device code. Each answer is an envelope of a Result flag and an optional Data payload, so a
 * caller reads Data only after checking both. Every type is registered on AuthJsonContext so that
 * it serializes without reflection.
 */
using System.Text.Json.Serialization;

namespace EvriTro.Services.Auth;

/// <summary>
/// Source-generated JSON for the sign-in wire format (snake_case; numbers may arrive as strings,
/// as Firebase sends <c>expires_in</c>) and for the persisted <see cref="PersistedAuth"/>.
/// </summary>
[JsonSourceGenerationOptions(
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
    NumberHandling = JsonNumberHandling.AllowReadingFromString)]
[JsonSerializable(typeof(DeviceIssueRequest))]
[JsonSerializable(typeof(DeviceIssueResponse))]
[JsonSerializable(typeof(DevicePollRequest))]
[JsonSerializable(typeof(DevicePollResponse))]
[JsonSerializable(typeof(CustomTokenRequest))]
[JsonSerializable(typeof(CustomTokenResponse))]
[JsonSerializable(typeof(RefreshTokenRequest))]
[JsonSerializable(typeof(RefreshTokenResponse))]
[JsonSerializable(typeof(TokenErrorResponse))]
[JsonSerializable(typeof(PersistedAuth))]
internal partial class AuthJsonContext : JsonSerializerContext;

// ----- device code: POST auth/device/issue -----

internal sealed class DeviceIssueRequest
{
    /// <summary>
    /// The snake_case policy sends ClientId as client_id, and it does the same for every property
    /// below.
    /// </summary>
    public string ClientId { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
}

internal sealed class DeviceIssueResponse
{
    public bool Result { get; set; }
    /// <summary>
    /// Nullable because the server may send a Result with no data object.
    /// </summary>
    public DeviceIssueData? Data { get; set; }
}

internal sealed class DeviceIssueData
{
    public string UserCode { get; set; } = string.Empty;
    public string DeviceCode { get; set; } = string.Empty;
    /// <summary>
    /// These are plain ints, but AllowReadingFromString accepts both 5 and "5" here. A missing
    /// field stays 0.
    /// </summary>
    public int PollIntervalSec { get; set; }
    public int ExpiresIn { get; set; }
}

// ----- device code: POST auth/device/poll -----

internal sealed class DevicePollRequest
{
    public string DeviceCode { get; set; } = string.Empty;
}

internal sealed class DevicePollResponse
{
    public bool Result { get; set; }
    public DevicePollData? Data { get; set; }
}

internal sealed class DevicePollData
{
    /// <summary><c>pending</c>, <c>authorized</c>, <c>expired</c> or <c>invalid</c>.</summary>
    public string? Status { get; set; }
    /// <summary>
    /// This token is what FirebaseTokenClient.SignInWithCustomTokenAsync exchanges for an id token
    /// and a refresh token.
    /// </summary>
    public string? CustomToken { get; set; }
    public string? Uid { get; set; }
}
