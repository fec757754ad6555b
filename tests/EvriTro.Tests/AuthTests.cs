/*
 * Tests AuthService through its real parts: FirebaseTokenClient, TokenStore and
 * DeviceCodeFlowService, joined over one HttpClient whose FakeServer handler answers by path and
 * keeps the last request body sent to each path. Each test gets its own temporary token directory,
 * removed in Dispose. The sign-in tests follow the device-code chain of issue, poll, then
 * custom-token exchange. The restore tests seed a stored refresh token first and then check
 * whether it survives. The claim tests call IdTokenClaims directly on tokens built by the Jwt
 * helper.
 */
using System.Buffers.Text;
using System.Net;
using System.Text;
using EvriTro.Services.Auth;
using Xunit;

namespace EvriTro.Tests;

/// <summary>
/// Device-code sign-in, session restore and id-token claims, with the server's answers given by
/// a handler keyed on the request path (so EVRITRO_SERVER_URL does not matter).
/// </summary>
public sealed class AuthTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts with an empty token directory
    /// of its own.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("evritro-auth-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task SignIn_ExchangesTheAuthorizedCode_AndStoresOnlyUidAndRefreshToken()
    {
        // The payload has both name and nickname; the sign-in must show the nickname "길동" as the
        // display name (checked below).
        var idToken = Jwt("""{"uid":"u1","name":"홍길동","nickname":"길동"}""");
        // Only the three sign-in calls are answered; any other path gives null, which FakeServer
        // turns into a 404.
        var server = new FakeServer(path => path switch
        {
            "/auth/device/issue" => Json("""{"result":true,"data":{"user_code":"ABCD-1234","device_code":"dc1","poll_interval_sec":1,"expires_in":60}}"""),
            "/auth/device/poll" => Json("""{"result":true,"data":{"status":"authorized","custom_token":"ct1","uid":"u1"}}"""),
            "/v1/accounts:signInWithCustomToken" => Json($$"""{"id_token":"{{idToken}}","refresh_token":"rt1","expires_in":"3600","local_id":"u1"}"""),
            _ => null,
        });
        var auth = NewAuth(server);
        var presenter = new Presenter();
        var changes = 0;
        // Exactly one StateChanged must be raised by a successful sign-in.
        auth.StateChanged += (_, _) => changes++;

        await auth.SignInAsync(presenter, TestContext.Current.CancellationToken);

        Assert.Equal("ABCD-1234", presenter.UserCode);
        Assert.EndsWith("/auth/device", presenter.Url);
        // The device code from the issue reply must be sent on to the poll, and the poll's custom
        // token must be sent as "token" to the exchange.
        Assert.Contains("\"device_code\":\"dc1\"", server.Bodies["/auth/device/poll"]);
        Assert.Contains("\"token\":\"ct1\"", server.Bodies["/v1/accounts:signInWithCustomToken"]);
        Assert.True(auth.IsSignedIn);
        Assert.Equal("u1", auth.CurrentUid);
        Assert.Equal("길동", auth.CurrentDisplayName);
        Assert.Equal(1, changes);
        Assert.Equal(idToken, await auth.GetValidIdTokenAsync(TestContext.Current.CancellationToken));

        // A fresh TokenStore over the same directory reads what reached disk: the uid and refresh
        // token are stored, while the id token appears nowhere in the file.
        var stored = new TokenStore(_dir).Load();
        Assert.Equal("u1", stored?.Uid);
        Assert.Equal("rt1", stored?.RefreshToken);
        Assert.DoesNotContain(idToken, File.ReadAllText(Path.Combine(_dir, TokenStore.FileName)));
    }

    [Fact]
    public async Task SignIn_WhenThePollSaysExpired_ThrowsExpired_AndStaysSignedOut()
    {
        // No exchange route is given, so the test can also check that the exchange path was never
        // requested.
        var server = new FakeServer(path => path switch
        {
            "/auth/device/issue" => Json("""{"result":true,"data":{"user_code":"ABCD-1234","device_code":"dc1","poll_interval_sec":1,"expires_in":60}}"""),
            "/auth/device/poll" => Json("""{"result":true,"data":{"status":"expired"}}"""),
            _ => null,
        });
        var auth = NewAuth(server);

        await Assert.ThrowsAsync<DeviceCodeExpiredException>(
            () => auth.SignInAsync(new Presenter(), TestContext.Current.CancellationToken));

        Assert.False(auth.IsSignedIn);
        Assert.False(server.Bodies.ContainsKey("/v1/accounts:signInWithCustomToken"));
        Assert.Null(new TokenStore(_dir).Load());
    }

    [Fact]
    public async Task Restore_WithARejectedRefreshToken_ClearsTheStoredToken()
    {
        // The token is saved before the service is built, so TryRestoreAsync finds it; a 400 with
        // INVALID_REFRESH_TOKEN must remove both the token and its file.
        new TokenStore(_dir).Save(new PersistedAuth { Uid = "u1", RefreshToken = "dead" });
        var server = new FakeServer(path => path == "/v1/token"
            ? Json("""{"error":{"code":400,"message":"INVALID_REFRESH_TOKEN"}}""", HttpStatusCode.BadRequest)
            : null);
        var auth = NewAuth(server);

        Assert.False(await auth.TryRestoreAsync(TestContext.Current.CancellationToken));

        Assert.Contains("\"refresh_token\":\"dead\"", server.Bodies["/v1/token"]);
        Assert.False(auth.IsSignedIn);
        Assert.Null(new TokenStore(_dir).Load());
        Assert.False(File.Exists(Path.Combine(_dir, TokenStore.FileName)));
    }

    [Fact]
    public async Task Restore_WhenTheTokenServiceFails_KeepsTheStoredTokenForNextTime()
    {
        new TokenStore(_dir).Save(new PersistedAuth { Uid = "u1", RefreshToken = "rt1" });
        // Every path answers 503; unlike the 400 rejection above, a service failure must leave the
        // stored refresh token in place.
        var auth = NewAuth(new FakeServer(_ => Json("""{"error":{"message":"INTERNAL"}}""", HttpStatusCode.ServiceUnavailable)));

        Assert.False(await auth.TryRestoreAsync(TestContext.Current.CancellationToken));

        Assert.Equal("rt1", new TokenStore(_dir).Load()?.RefreshToken);
    }

    [Fact]
    public void ReadDisplayClaims_ReadsNicknameAndNameFromTheBase64UrlPayload()
    {
        var token = Jwt("""{"sub":"u1","name":"김철수 ~?>","nickname":"철수"}""");

        // ReadDisplayClaims gives the pair (nickname, name).
        Assert.Equal(("철수", "김철수 ~?>"), IdTokenClaims.ReadDisplayClaims(token));
        // An empty nickname comes back as null while the name is still read.
        Assert.Equal(((string?)null, "김철수 ~?>"), IdTokenClaims.ReadDisplayClaims(Jwt("""{"name":"김철수 ~?>","nickname":""}""")));
    }

    [Fact]
    public void ReadDisplayClaims_GivesNullsForMalformedTokens()
    {
        // Three malformed shapes, each giving both nulls: no dot-separated parts, a middle part
        // that is not Base64Url, and a payload that decodes to a JSON array instead of an object.
        Assert.Equal((null, null), IdTokenClaims.ReadDisplayClaims("not-a-jwt"));
        Assert.Equal((null, null), IdTokenClaims.ReadDisplayClaims("a.%%%.c"));
        Assert.Equal((null, null), IdTokenClaims.ReadDisplayClaims("a." + Base64Url.EncodeToString("[1]"u8) + ".c"));
    }

    private AuthService NewAuth(FakeServer server)
    {
        // The token client and the device-code flow share this client, so Bodies records every
        // request either of them makes.
        var http = new HttpClient(server);
        return new AuthService(new FirebaseTokenClient(http), new TokenStore(_dir), new DeviceCodeFlowService(http));
    }

    /// <summary>
    /// Builds header.payload.signature; the third part is the fixed text "sig", and the tests pass
    /// with it.
    /// </summary>
    private static string Jwt(string payloadJson)
        => Base64Url.EncodeToString("""{"alg":"HS256","typ":"JWT"}"""u8) + "."
           + Base64Url.EncodeToString(Encoding.UTF8.GetBytes(payloadJson)) + ".sig";

    private static HttpResponseMessage Json(string body, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    private sealed class Presenter : IDeviceCodePresenter
    {
        public string? UserCode { get; private set; }
        public string? Url { get; private set; }

        /// <summary>
        /// Keeps the last code and URL handed over, for the assertions.
        /// </summary>
        public void OnCodeIssued(string userCode, string verificationUrl) => (UserCode, Url) = (userCode, verificationUrl);
    }

    /// <summary>Answers by path (404 when the route gives null) and records the last body per path.</summary>
    private sealed class FakeServer(Func<string, HttpResponseMessage?> route) : HttpMessageHandler
    {
        public Dictionary<string, string> Bodies { get; } = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            // A request without content is recorded as an empty string; a later body for the same
            // path overwrites the earlier one.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            lock (Bodies) Bodies[path] = body;
            return route(path) ?? new HttpResponseMessage(HttpStatusCode.NotFound);
        }
    }
}
