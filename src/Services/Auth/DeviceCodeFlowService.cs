using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace EvriTro.Services.Auth;

/// <summary>
/// Drives the desktop device-code round-trip against the backend.
///
/// The server issues a short user-facing code plus a longer opaque device code. The
/// user enters the code in a browser; once that is confirmed, polling returns an
/// <c>authorized</c> status with a custom token bound to the chosen account. We poll the
/// device code at the server-provided interval (at least one second) until it is authorized,
/// the issued lifetime runs out, or the server reports the device code expired or invalid.
/// </summary>
public sealed class DeviceCodeFlowService
{
    private const int MinPollIntervalSeconds = 1;
    private const int FallbackExpirySeconds = 600;

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private readonly HttpClient _httpClient;

    public DeviceCodeFlowService(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>Runs the device-code round trip and returns the authorized custom token and uid.</summary>
    public async Task<DeviceAuthorization> AuthorizeAsync(
        IDeviceCodePresenter presenter,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(presenter);

        var issue = await IssueAsync(ct);
        ct.ThrowIfCancellationRequested();

        presenter.OnCodeIssued(issue.UserCode, ServerEndpoints.Resolve("https://devicelogin.example/auth/device"));
        Log.Information(
            "Device code issued (userCode {Prefix}…), awaiting browser authorization",
            Prefix(issue.UserCode));

        var deviceCode = issue.DeviceCode;
        var pollInterval = TimeSpan.FromSeconds(Math.Max(MinPollIntervalSeconds, issue.PollIntervalSec));
        var deadline = DateTime.UtcNow.AddSeconds(issue.ExpiresIn > 0 ? issue.ExpiresIn : FallbackExpirySeconds);

        while (true)
        {
            ct.ThrowIfCancellationRequested();

            if (DateTime.UtcNow >= deadline)
                throw new DeviceCodeExpiredException();

            await Task.Delay(pollInterval, ct);

            DevicePollData? poll;
            try
            {
                poll = await PollAsync(deviceCode, ct);
            }
            catch (HttpRequestException ex)
            {
                // Transient network blip — keep polling until the deviceCode deadline.
                Log.Debug(ex, "Device poll transient failure; retrying");
                continue;
            }
            catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
            {
                Log.Debug(ex, "Device poll timed out; retrying");
                continue;
            }

            switch (poll?.Status)
            {
                case "authorized":
                    if (string.IsNullOrEmpty(poll.CustomToken) || string.IsNullOrEmpty(poll.Uid))
                        throw new AuthException("Authorized poll response missing custom token / uid.");

                    Log.Information("Device authorization complete for uid {Uid}", poll.Uid);
                    return new DeviceAuthorization(poll.CustomToken, poll.Uid);

                case "expired":
                    throw new DeviceCodeExpiredException();

                case "invalid":
                    throw new DeviceCodeInvalidException();

                case "pending":
                case null:
                    // Browser hasn't confirmed yet — keep polling.
                    break;

                default:
                    if (poll.Status.Length > 0)
                        Log.Debug("Unexpected device poll status '{Status}'; continuing", poll.Status);
                    break;
            }
        }
    }

    private async Task<DeviceIssueData> IssueAsync(CancellationToken ct)
    {
        var request = new DeviceIssueRequest
        {
            ClientId = "evritro-desktop",
            State = GenerateState(),
        };
        var body = JsonSerializer.Serialize(request, AuthJsonContext.Default.DeviceIssueRequest);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(RequestTimeout);

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(ServerEndpoints.Resolve("https://app.devicelogin.example/auth/device/issue"), content, cts.Token);

        var json = await response.Content.ReadAsStringAsync(cts.Token);
        if (!response.IsSuccessStatusCode)
            throw new AuthException($"device/issue failed ({(int)response.StatusCode}).");

        var parsed = JsonSerializer.Deserialize(json, AuthJsonContext.Default.DeviceIssueResponse);
        if (parsed is null || !parsed.Result ||
            string.IsNullOrEmpty(parsed.Data?.UserCode) || string.IsNullOrEmpty(parsed.Data?.DeviceCode))
        {
            throw new AuthException("device/issue returned an incomplete response.");
        }

        return parsed.Data;
    }

    private async Task<DevicePollData?> PollAsync(string deviceCode, CancellationToken ct)
    {
        var request = new DevicePollRequest { DeviceCode = deviceCode };
        var body = JsonSerializer.Serialize(request, AuthJsonContext.Default.DevicePollRequest);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(RequestTimeout);

        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        using var response = await _httpClient.PostAsync(ServerEndpoints.Resolve("https://app.devicelogin.example/auth/device/poll"), content, cts.Token);

        var json = await response.Content.ReadAsStringAsync(cts.Token);

        // A non-JSON body (e.g. an upstream proxy HTML error page) is malformed, not a
        // terminal state — treat it as transient and let the outer loop poll again rather
        // than letting the JsonException abort the whole flow.
        try
        {
            var parsed = JsonSerializer.Deserialize(json, AuthJsonContext.Default.DevicePollResponse);
            return parsed?.Data;
        }
        catch (JsonException ex)
        {
            Log.Debug(ex, "Non-JSON device poll response; treating as transient and retrying");
            return null;
        }
    }

    private static string GenerateState()
    {
        Span<byte> bytes = stackalloc byte[16];
        RandomNumberGenerator.Fill(bytes);
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static string Prefix(string? code)
        => string.IsNullOrEmpty(code) ? "??" : code[..Math.Min(2, code.Length)];
}
