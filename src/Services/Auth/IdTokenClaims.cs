using System;
using System.Buffers.Text;
using System.Text.Json;

namespace EvriTro.Services.Auth;

/// <summary>
/// Reads display claims from an id token's payload. The signature is not checked: the token came
/// straight from the token service and is only used here for showing the user's name.
/// </summary>
public static class IdTokenClaims
{
    /// <summary>The <c>nickname</c> and <c>name</c> claims; nulls when absent, blank or the token is malformed.</summary>
    public static (string? nickname, string? displayName) ReadDisplayClaims(string idToken)
    {
        if (string.IsNullOrEmpty(idToken)) return (null, null);

        var parts = idToken.Split('.');
        if (parts.Length != 3 || parts[1].Length == 0) return (null, null);

        try
        {
            var payload = Base64Url.DecodeFromChars(parts[1].TrimEnd('='));
            using var document = JsonDocument.Parse(payload);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return (null, null);

            return (ReadString(document.RootElement, "nickname"), ReadString(document.RootElement, "name"));
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return (null, null);
        }
    }

    private static string? ReadString(JsonElement payload, string claim)
        => payload.TryGetProperty(claim, out var value)
           && value.ValueKind == JsonValueKind.String
           && !string.IsNullOrWhiteSpace(value.GetString())
            ? value.GetString()
            : null;
}
