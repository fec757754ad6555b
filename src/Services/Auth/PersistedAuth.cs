using System.Text.Json.Serialization;

namespace EvriTro.Services.Auth;

/// <summary>
/// The tiny record persisted across app restarts: only what's needed to silently restore a session.
/// </summary>
public sealed class PersistedAuth
{
    [JsonPropertyName("uid")]
    public string Uid { get; set; } = string.Empty;

    [JsonPropertyName("refreshToken")]
    public string RefreshToken { get; set; } = string.Empty;
}
