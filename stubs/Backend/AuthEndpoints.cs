// Stand-in for the real backend's device-code sign-in and the Firebase-style token service (not the real services).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

/// <summary>
/// Device-code sign-in (issue, poll, the verification page) and the token calls of the program's
/// FirebaseTokenClient, all kept in memory for this run. Other stand-in parts authenticate a
/// request with <see cref="UidFromBearer"/> and look names up with <see cref="DisplayNameOf"/>.
/// Id tokens are JWT-shaped and signed with HMAC-SHA256 under a key made at start, so a restart
/// of the stand-in invalidates every token it issued.
/// </summary>
public static class AuthEndpoints
{
    public const string DeviceCodeTtlVariable = "STUB_DEVICE_CODE_TTL_SECONDS";
    public const int PollIntervalSeconds = 2;
    public const int DefaultDeviceCodeTtlSeconds = 600;
    public const int IdTokenLifetimeSeconds = 3600;
    private static readonly TimeSpan CustomTokenLifetime = TimeSpan.FromMinutes(10);
    // Expired device codes still answer "expired" for this long, then are forgotten ("invalid").
    private static readonly TimeSpan ExpiredCodeRetention = TimeSpan.FromMinutes(10);

    private const string UserCodeLetters = "ABCDEFGHJKLMNPQRSTUVWXYZ";

    /// <summary>
    /// Real Firebase ID tokens are RS256-signed with Google's keys and checked against public
    /// certificates. Here, one random HMAC key per process both signs and checks them.
    /// </summary>
    private static readonly byte[] SigningKey = RandomNumberGenerator.GetBytes(32);
    /// <summary>
    /// The snake_case policy names every JSON reply here, so signInWithCustomToken answers with
    /// id_token and refresh_token. The real Identity Toolkit API uses camelCase names such as
    /// idToken.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
    };

    private static readonly object Gate = new();
    private static readonly Dictionary<string, DeviceCodeEntry> DeviceCodes = new();          // device code →
    private static readonly Dictionary<string, string> DeviceCodeByUserCode = new();          // user code → device code
    private static readonly Dictionary<string, (string Uid, DateTime ExpiresAtUtc)> CustomTokens = new();
    private static readonly Dictionary<string, string> RefreshTokens = new();                 // refresh token → uid
    private static readonly Dictionary<string, string> DisplayNames = new();                  // uid → display name
    private static readonly Dictionary<string, string> UidByDisplayName = new(StringComparer.Ordinal);

    private static int _deviceCodeTtlSeconds = DefaultDeviceCodeTtlSeconds;

    public static void MapAuthEndpoints(this WebApplication app)
    {
        var ttl = Environment.GetEnvironmentVariable(DeviceCodeTtlVariable);
        _deviceCodeTtlSeconds = int.TryParse(ttl, out var seconds) && seconds > 0 ? seconds : DefaultDeviceCodeTtlSeconds;
        app.Logger.LogInformation("Device codes live {Seconds}s (set {Variable} to change)", _deviceCodeTtlSeconds, DeviceCodeTtlVariable);

        app.MapPost("/auth/device/issue", IssueAsync);
        app.MapPost("/auth/device/poll", PollAsync);
        app.MapGet("/auth/device", (HttpRequest request) => VerificationPage(request.Query["user_code"].ToString(), "", null, 200));
        app.MapPost("/auth/device", AuthorizeFromPageAsync);
        app.MapPost("/v1/accounts:signInWithCustomToken", SignInWithCustomTokenAsync);
        app.MapPost("/v1/token", RefreshAsync);
    }

    /// <summary>
    /// The uid of a request's <c>Authorization: Bearer</c> id token, when this run issued it and it
    /// has not expired; otherwise null.
    /// </summary>
    public static string? UidFromBearer(HttpRequest request)
    {
        if (!AuthenticationHeaderValue.TryParse(request.Headers.Authorization.ToString(), out var header)
            || !string.Equals(header.Scheme, "Bearer", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrEmpty(header.Parameter))
        {
            return null;
        }
        return UidFromIdToken(header.Parameter);
    }

    /// <summary>The display name entered on the verification page for this uid.</summary>
    public static string? DisplayNameOf(string uid)
    {
        lock (Gate) return DisplayNames.GetValueOrDefault(uid);
    }

    // ---------- device code ----------

    private static async Task<IResult> IssueAsync(HttpRequest request)
    {
        var body = await ReadJsonAsync<IssueBody>(request);
        if (string.IsNullOrWhiteSpace(body?.ClientId))
            return Results.Json(new { Result = false, Message = "client_id is required" }, Json, statusCode: 400);

        var now = DateTime.UtcNow;
        string userCode, deviceCode;
        lock (Gate)
        {
            ForgetOldDeviceCodes(now);
            do userCode = NewUserCode();
            while (DeviceCodeByUserCode.ContainsKey(userCode));
            deviceCode = RandomToken(32);

            DeviceCodes[deviceCode] = new DeviceCodeEntry(userCode, now.AddSeconds(_deviceCodeTtlSeconds));
            DeviceCodeByUserCode[userCode] = deviceCode;
        }

        return Results.Json(new
        {
            Result = true,
            Data = new
            {
                UserCode = userCode,
                DeviceCode = deviceCode,
                PollIntervalSec = PollIntervalSeconds,
                ExpiresIn = _deviceCodeTtlSeconds,
            },
        }, Json);
    }

    // Always a JSON envelope: the client reads data.status whatever the HTTP status.
    private static async Task<IResult> PollAsync(HttpRequest request)
    {
        var body = await ReadJsonAsync<PollBody>(request);
        if (string.IsNullOrEmpty(body?.DeviceCode))
            return Results.Json(new { Result = false, Data = new { Status = "invalid" } }, Json, statusCode: 400);

        lock (Gate)
        {
            if (!DeviceCodes.TryGetValue(body.DeviceCode, out var entry))
                return PollStatus("invalid");

            // Repeated polls get the same answer (a lost reply can be fetched again); the custom
            // token itself is good for one sign-in.
            if (entry.CustomToken is not null && entry.Uid is not null)
            {
                return Results.Json(new
                {
                    Result = true,
                    Data = new { Status = "authorized", CustomToken = entry.CustomToken, Uid = entry.Uid },
                }, Json);
            }

            return PollStatus(DateTime.UtcNow >= entry.ExpiresAtUtc ? "expired" : "pending");
        }
    }

    private static IResult PollStatus(string status)
        => Results.Json(new { Result = true, Data = new { Status = status } }, Json);

    private static async Task<IResult> AuthorizeFromPageAsync(HttpRequest request)
    {
        if (!request.HasFormContentType)
            return VerificationPage("", "", "양식으로 보내 주세요.", 400);

        var form = await request.ReadFormAsync();
        var userCode = NormalizeUserCode(form["user_code"].ToString());
        var displayName = form["display_name"].ToString().Trim();

        if (displayName.Length is 0 or > 40)
            return VerificationPage(userCode, displayName, "표시 이름을 1~40자로 입력해 주세요.", 400);

        string? error;
        lock (Gate)
        {
            error = TryAuthorize(userCode, displayName);
        }
        if (error is not null)
            return VerificationPage(userCode, displayName, error, 400);

        return Page("로그인 승인됨",
            $"<p><b>{Html(displayName)}</b> 님으로 로그인을 승인했습니다.</p><p>EvriTro로 돌아가세요. 이 창은 닫아도 됩니다.</p>", 200);
    }

    // Caller holds Gate. Null on success, else the message for the page.
    private static string? TryAuthorize(string userCode, string displayName)
    {
        if (!DeviceCodeByUserCode.TryGetValue(userCode, out var deviceCode)
            || !DeviceCodes.TryGetValue(deviceCode, out var entry))
        {
            return "코드를 찾을 수 없습니다. 프로그램에 표시된 코드를 확인해 주세요.";
        }
        if (DateTime.UtcNow >= entry.ExpiresAtUtc)
            return "코드가 만료되었습니다. 프로그램에서 다시 시도해 주세요.";
        if (entry.CustomToken is not null)
            return "이미 승인된 코드입니다.";

        if (!UidByDisplayName.TryGetValue(displayName, out var uid))
        {
            uid = "stub-" + RandomToken(9);
            UidByDisplayName[displayName] = uid;
        }
        DisplayNames[uid] = displayName;

        var customToken = RandomToken(32);
        CustomTokens[customToken] = (uid, DateTime.UtcNow.Add(CustomTokenLifetime));
        DeviceCodes[deviceCode] = entry with { CustomToken = customToken, Uid = uid };
        return null;
    }

    private static void ForgetOldDeviceCodes(DateTime now)
    {
        foreach (var (deviceCode, entry) in DeviceCodes.Where(p => now >= p.Value.ExpiresAtUtc + ExpiredCodeRetention).ToList())
        {
            DeviceCodes.Remove(deviceCode);
            DeviceCodeByUserCode.Remove(entry.UserCode);
        }
        foreach (var token in CustomTokens.Where(p => now >= p.Value.ExpiresAtUtc).Select(p => p.Key).ToList())
            CustomTokens.Remove(token);
    }

    // ---------- token service ----------

    private static async Task<IResult> SignInWithCustomTokenAsync(HttpRequest request)
    {
        var body = await ReadJsonAsync<CustomTokenBody>(request);
        string uid, refreshToken;
        lock (Gate)
        {
            // A custom token is good for one sign-in.
            if (string.IsNullOrEmpty(body?.Token) || !CustomTokens.Remove(body.Token, out var issued)
                || DateTime.UtcNow >= issued.ExpiresAtUtc)
            {
                return TokenError("INVALID_CUSTOM_TOKEN");
            }
            uid = issued.Uid;
            refreshToken = RandomToken(48);
            RefreshTokens[refreshToken] = uid;
        }

        // IsNewUser is fixed at false, whereas the real service reports true when the sign-in
        // first creates the account.
        return Results.Json(new
        {
            IdToken = NewIdToken(uid),
            RefreshToken = refreshToken,
            ExpiresIn = IdTokenLifetimeSeconds.ToString(),
            LocalId = uid,
            IsNewUser = false,
        }, Json);
    }

    private static async Task<IResult> RefreshAsync(HttpRequest request)
    {
        string? grantType, refreshToken;
        if (request.HasFormContentType)
        {
            var form = await request.ReadFormAsync();
            grantType = form["grant_type"].ToString();
            refreshToken = form["refresh_token"].ToString();
        }
        else
        {
            var body = await ReadJsonAsync<RefreshBody>(request);
            grantType = body?.GrantType;
            refreshToken = body?.RefreshToken;
        }

        if (grantType != "refresh_token") return TokenError("INVALID_GRANT_TYPE");
        if (string.IsNullOrEmpty(refreshToken)) return TokenError("MISSING_REFRESH_TOKEN");

        string? uid;
        lock (Gate)
        {
            if (!RefreshTokens.TryGetValue(refreshToken, out uid)) return TokenError("INVALID_REFRESH_TOKEN");
        }

        // Like Firebase, the refresh token stays the same.
        return Results.Json(new
        {
            IdToken = NewIdToken(uid),
            RefreshToken = refreshToken,
            ExpiresIn = IdTokenLifetimeSeconds.ToString(),
            TokenType = "Bearer",
            UserId = uid,
        }, Json);
    }

    /// <summary>
    /// The real service's error object also carries an errors array; this one holds only code and
    /// message.
    /// </summary>
    private static IResult TokenError(string code)
        => Results.Json(new { Error = new { Code = 400, Message = code } }, Json, statusCode: 400);

    // ---------- id tokens ----------

    private static string NewIdToken(string uid)
    {
        var name = DisplayNameOf(uid) ?? uid;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object> { ["alg"] = "HS256", ["typ"] = "JWT" }));
        // Real Firebase ID tokens name the project in iss and aud; this payload has a fixed iss
        // and no aud.
        var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["iss"] = "evritro-stand-in",
            ["sub"] = uid,
            ["uid"] = uid,
            ["user_id"] = uid,
            ["name"] = name,
            ["nickname"] = name,
            ["iat"] = now,
            ["exp"] = now + IdTokenLifetimeSeconds,
        }));
        var signingInput = header + "." + payload;
        return signingInput + "." + Base64Url(HMACSHA256.HashData(SigningKey, Encoding.ASCII.GetBytes(signingInput)));
    }

    private static string? UidFromIdToken(string idToken)
    {
        var parts = idToken.Split('.');
        if (parts.Length != 3) return null;

        try
        {
            var expected = HMACSHA256.HashData(SigningKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]));
            if (!CryptographicOperations.FixedTimeEquals(expected, FromBase64Url(parts[2]))) return null;

            using var payload = JsonDocument.Parse(FromBase64Url(parts[1]));
            var root = payload.RootElement;
            if (!root.TryGetProperty("exp", out var exp) || !exp.TryGetInt64(out var expSeconds)
                || DateTimeOffset.UtcNow.ToUnixTimeSeconds() >= expSeconds)
            {
                return null;
            }
            return root.TryGetProperty("uid", out var uid) && uid.ValueKind == JsonValueKind.String ? uid.GetString() : null;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    // ---------- helpers ----------

    private static async Task<T?> ReadJsonAsync<T>(HttpRequest request) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(request.Body, Json);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string NewUserCode()
    {
        var letters = new char[4];
        for (var i = 0; i < letters.Length; i++)
            letters[i] = UserCodeLetters[RandomNumberGenerator.GetInt32(UserCodeLetters.Length)];
        return $"{new string(letters)}-{RandomNumberGenerator.GetInt32(10000):D4}";
    }

    // Accepts "abcd1234", "ABCD 1234" or "abcd-1234".
    private static string NormalizeUserCode(string input)
    {
        var compact = new string(input.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        return compact.Length == 8 ? compact[..4] + "-" + compact[4..] : compact;
    }

    private static string RandomToken(int bytes) => Base64Url(RandomNumberGenerator.GetBytes(bytes));

    private static string Base64Url(byte[] data) => System.Buffers.Text.Base64Url.EncodeToString(data);

    private static byte[] FromBase64Url(string text) => System.Buffers.Text.Base64Url.DecodeFromChars(text);

    private static string Html(string text) => WebUtility.HtmlEncode(text);

    private static IResult VerificationPage(string userCode, string displayName, string? error, int status)
    {
        var message = error is null ? "" : $"<p class=\"error\">{Html(error)}</p>";
        return Page("EvriTro 로그인", $"""
            <p>EvriTro에 표시된 코드와 표시 이름을 입력하세요.</p>
            {message}
            <form method="post" action="/auth/device">
              <label>코드 <input name="user_code" value="{Html(userCode)}" placeholder="ABCD-1234" autocomplete="off" required></label>
              <label>표시 이름 <input name="display_name" value="{Html(displayName)}" maxlength="40" required></label>
              <button type="submit">승인</button>
            </form>
            """, status);
    }

    private static IResult Page(string title, string body, int status)
        => Results.Content($$"""
            <!doctype html>
            <html lang="ko"><head><meta charset="utf-8"><title>{{Html(title)}}</title>
            <style>body{font-family:sans-serif;max-width:28rem;margin:3rem auto} label{display:block;margin:.8rem 0} .error{color:#c62828}</style>
            </head><body><h1>{{Html(title)}}</h1>
            {{body}}
            <p><small>개발용 대역(stand-in) 서버</small></p>
            </body></html>
            """, "text/html; charset=utf-8", Encoding.UTF8, status);

    private sealed record DeviceCodeEntry(string UserCode, DateTime ExpiresAtUtc, string? CustomToken = null, string? Uid = null);

    private sealed class IssueBody
    {
        public string? ClientId { get; set; }
        public string? State { get; set; }
    }

    private sealed class PollBody
    {
        public string? DeviceCode { get; set; }
    }

    private sealed class CustomTokenBody
    {
        public string? Token { get; set; }
        public bool ReturnSecureToken { get; set; }
    }

    private sealed class RefreshBody
    {
        public string? GrantType { get; set; }
        public string? RefreshToken { get; set; }
    }
}
