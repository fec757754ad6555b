using System;

namespace EvriTro.Services.Auth;

/// <summary>A sign-in or token call failed in a way that retrying the same request will not fix.</summary>
public class AuthException : Exception
{
    public AuthException(string message) : base(message) { }

    public AuthException(string message, Exception? innerException) : base(message, innerException) { }
}

/// <summary>
/// The token service refused the refresh token itself (revoked, expired, unknown user); the
/// stored session is dead and must be cleared rather than retried.
/// </summary>
public sealed class FirebaseRefreshRejectedException : AuthException
{
    public FirebaseRefreshRejectedException(string reason)
        : base($"Refresh token rejected ({reason}).")
    {
        Reason = reason;
    }

    /// <summary>The service's error code, e.g. <c>INVALID_REFRESH_TOKEN</c>.</summary>
    public string Reason { get; }
}

/// <summary>The device code ran out of time before the browser confirmed it.</summary>
public sealed class DeviceCodeExpiredException : AuthException
{
    public DeviceCodeExpiredException() : base("Device code expired before it was authorized.") { }
}

/// <summary>The server no longer recognises the device code (unknown, already used or denied).</summary>
public sealed class DeviceCodeInvalidException : AuthException
{
    public DeviceCodeInvalidException() : base("Device code is invalid.") { }
}
