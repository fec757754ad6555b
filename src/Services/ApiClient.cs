/*
 * Wraps one HttpClient for all calls to the update and gospel-request server. Each address is a
 * fixed base plus a path, passed through ServerEndpoints.Resolve. The JSON calls share one
 * pattern: a token linked to the caller's and cut off after RequestTimeout, and a failed status or
 * unreadable body logged and returned as null. Payloads go through the source-generated
 * ApiJsonContext. The download instead uses a stall timer and checks the file's SHA-256. The
 * HttpClient is disposed only when this class created it.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using EvriTro.Models;
using Serilog;

namespace EvriTro.Services;

/// <summary>
/// Client of the EvriTro API: the database update check and file download, and gospel-song change
/// requests. Every URL goes through <see cref="ServerEndpoints.Resolve"/>.
/// </summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Ends with a slash, and Url appends each path after trimming the path's leading slashes.
    /// </summary>
    private const string ApiBase = "https://app.devicelogin.example/";

    /// <summary>
    /// Applies to the small JSON calls only; a file download runs as long as bytes keep coming.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A download that receives nothing for this long is given up.
    /// </summary>
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Used both as the file stream's buffer size and as the size of the read buffer in the
    /// download loop.
    /// </summary>
    private const int BufferSize = 81920;

    private readonly HttpClient _httpClient;
    /// <summary>
    /// True only when the constructor created the HttpClient; Dispose checks it so that an injected
    /// client stays usable by its owner.
    /// </summary>
    private readonly bool _ownsHttpClient;

    public ApiClient(HttpClient? httpClient = null)
    {
        _ownsHttpClient = httpClient is null;
        // An infinite client timeout leaves every time limit to the linked tokens, so HttpClient's
        // own default limit cannot cut off a long download that is still receiving data.
        _httpClient = httpClient ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Asks which database files differ from the server's. Null when the ask fails (network, HTTP
    /// status or an unreadable answer); cancellation through <paramref name="ct"/> is rethrown.
    /// </summary>
    public async Task<UpdateCheckResponse?> CheckForUpdateAsync(
        string currentVersion,
        string? bibleHash,
        string? hymnHash,
        string? newsongHash,
        string? gospelHash,
        CancellationToken ct = default)
    {
        var request = new UpdateCheckRequest
        {
            CurrentVersion = currentVersion,
            BibleHash = bibleHash,
            HymnHash = hymnHash,
            NewsongHash = newsongHash,
            GospelHash = gospelHash,
        };

        try
        {
            // The linked source cancels on the caller's token or after RequestTimeout, and the
            // limit covers both sending the request and reading the answer body.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);

            using var content = JsonContent(JsonSerializer.Serialize(request, ApiJsonContext.Default.UpdateCheckRequest));
            using var response = await _httpClient.PostAsync(Url("api/db/check"), content, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Update check failed with HTTP {Status}", (int)response.StatusCode);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cts.Token);
            // A body that is the JSON literal null gives null, and malformed JSON throws
            // JsonException, which is caught below.
            return JsonSerializer.Deserialize(json, ApiJsonContext.Default.UpdateCheckResponse);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only the caller's own cancellation escapes. A RequestTimeout expiry also raises
            // OperationCanceledException, but it fails this filter, falls to the next clause and
            // returns null.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            Log.Warning(ex, "Update check failed");
            return null;
        }
    }

    /// <summary>
    /// Streams the file at <paramref name="path"/> (relative to the API host) into
    /// <paramref name="stagingPath"/>, reporting byte progress, and checks its SHA-256 against
    /// <paramref name="hash"/>. On any failure, a mismatch included, the partial file is deleted
    /// and false is returned; cancellation through <paramref name="ct"/> deletes it and rethrows.
    /// </summary>
    public async Task<bool> DownloadDatabaseAsync(
        string path,
        string stagingPath,
        string hash,
        IProgress<DownloadProgress>? progress,
        CancellationToken ct = default)
    {
        try
        {
            // Restarted before every wait, so only a stalled transfer times out, not a long one.
            using var stall = CancellationTokenSource.CreateLinkedTokenSource(ct);
            stall.CancelAfter(StallTimeout);

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed rather
            // than buffered in memory; the stall timer also limits the wait for the headers.
            using var response = await _httpClient.GetAsync(Url(path), HttpCompletionOption.ResponseHeadersRead, stall.Token);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Download of {Path} failed with HTTP {Status}", path, (int)response.StatusCode);
                // Returns before the staging file is opened, so there is nothing to delete here.
                return false;
            }

            // Null when the server sends no Content-Length, and progress then carries a null
            // total; a 1000-byte file reports (0, 1000) first and then its running count after
            // each read.
            var total = response.Content.Headers.ContentLength;
            long received = 0;
            progress?.Report(new DownloadProgress(0, total));

            // A bare file name has no directory part, so no folder is created for it.
            var directory = Path.GetDirectoryName(stagingPath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            // Both streams close at the end of this block, before the hash check, so a mismatched
            // file is no longer held open when it is deleted.
            await using (var source = await response.Content.ReadAsStreamAsync(stall.Token))
            await using (var target = new FileStream(stagingPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, useAsync: true))
            {
                var buffer = new byte[BufferSize];
                while (true)
                {
                    // The deadline moves forward before every read, so a ten-minute transfer that
                    // keeps receiving never times out, while 30 seconds without a chunk cancels
                    // the read.
                    stall.CancelAfter(StallTimeout);
                    var read = await source.ReadAsync(buffer, stall.Token);
                    if (read == 0) break;
                    // The write takes only the caller's token, so the stall token can cancel only
                    // the reads.
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    // The hash is fed the same bytes that were just written, so the file never has
                    // to be read back.
                    sha.AppendData(buffer, 0, read);
                    received += read;
                    progress?.Report(new DownloadProgress(received, total));
                }
            }

            // The hex is produced in lowercase and compared ignoring case, so an expected hash
            // given in uppercase hex still matches.
            var actual = Convert.ToHexStringLower(sha.GetHashAndReset());
            if (!string.Equals(actual, hash, StringComparison.OrdinalIgnoreCase))
            {
                Log.Error("Hash mismatch for {Path}: expected {Expected}, got {Actual}", path, hash, actual);
                TryDeletePartial(stagingPath);
                return false;
            }

            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The streams have already been disposed once control reaches here, so the partial
            // file can be removed before the exception is rethrown.
            TryDeletePartial(stagingPath);
            throw;
        }
        catch (Exception ex)
        {
            // Everything else ends here, including a stall-timer cancellation while the caller's
            // token is not set, an I/O error and a failed HTTP request.
            Log.Error(ex, "Download of {Path} failed", path);
            TryDeletePartial(stagingPath);
            return false;
        }
    }

    /// <summary>
    /// Sends a local song as a change request: an update when it was made from a server song
    /// (<see cref="GospelSong.PendingRequestType"/>), otherwise a new registration. The source
    /// attribution and consent time are read from the song's record. Null on any failure,
    /// cancellation included.
    /// </summary>
    public async Task<GospelChangeRequestResult?> SubmitGospelChangeRequestAsync(
        GospelSong song, string idToken, CancellationToken ct = default)
    {
        // The body is built outside the try, so a null song throws, and any exception while
        // reading the song or its Record reaches the caller instead of becoming null.
        ArgumentNullException.ThrowIfNull(song);

        var body = new GospelChangeRequestBody
        {
            RequestType = song.PendingRequestType.ToWire(),
            Uuid = song.Uuid,
            Number = song.Number,
            Title = song.Title,
            Category = song.Category,
            FinalAmen = song.FinalAmen,
            SourceAttribution = song.Record.SourceAttribution,
            CopyrightConsentAt = song.Record.CopyrightConsentAt,
            Verses = song.Verses
                .Select(v => new GospelChangeRequestVerse { Verse = v.Verse, Text = v.Text })
                .ToList(),
        };

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);

            using var request = new HttpRequestMessage(HttpMethod.Post, Url("api/gospel/requests"));
            // The ID token is set on this one request, not on the shared client's default headers.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
            request.Content = JsonContent(JsonSerializer.Serialize(body, ApiJsonContext.Default.GospelChangeRequestBody));

            using var response = await _httpClient.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Gospel change request for {Uuid} refused with HTTP {Status}",
                    song.Uuid, (int)response.StatusCode);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cts.Token);
            var parsed = JsonSerializer.Deserialize(json, ApiJsonContext.Default.GospelChangeRequestResponse);
            // Null when the body is JSON null, when result is false or when data is missing; an
            // answer with result true and data id 42 yields a result carrying 42.
            if (parsed is not { Result: true, Data: { } data })
            {
                Log.Warning("Gospel change request for {Uuid} returned no request id", song.Uuid);
                return null;
            }

            Log.Information("Gospel change request {Id} sent for {Uuid}", data.Id, song.Uuid);
            return new GospelChangeRequestResult(data.Id);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            // Unlike the update check, cancellation by the caller is caught here as well and gives
            // null.
            Log.Warning(ex, "Gospel change request for {Uuid} failed", song.Uuid);
            return null;
        }
    }

    /// <summary>
    /// The signed-in user's own change requests. Null on any failure.
    /// </summary>
    public async Task<MyChangeRequestsResponse?> GetMyChangeRequestsAsync(string idToken, CancellationToken ct = default)
    {
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(RequestTimeout);

            using var request = new HttpRequestMessage(HttpMethod.Get, Url("api/gospel/requests/mine"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

            using var response = await _httpClient.SendAsync(request, cts.Token);
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("Reading own change requests failed with HTTP {Status}", (int)response.StatusCode);
                return null;
            }

            var json = await response.Content.ReadAsStringAsync(cts.Token);
            // A body that is JSON null gives null, and malformed JSON is caught below.
            return JsonSerializer.Deserialize(json, ApiJsonContext.Default.MyChangeRequestsResponse);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or OperationCanceledException)
        {
            // Cancellation by the caller also ends here and returns null.
            Log.Warning(ex, "Reading own change requests failed");
            return null;
        }
    }

    /// <summary>
    /// TrimStart removes any leading slashes, so "/api/db/check" and "api/db/check" build the same
    /// address before Resolve.
    /// </summary>
    private static string Url(string path) => ServerEndpoints.Resolve(ApiBase + path.TrimStart('/'));

    private static StringContent JsonContent(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// A failure to delete is only logged, so cleanup never changes the result or the exception the
    /// caller receives.
    /// </summary>
    private static void TryDeletePartial(string path)
    {
        try { File.Delete(path); }
        catch (Exception ex) { Log.Warning(ex, "Failed to remove partial download: {Path}", path); }
    }

    public void Dispose()
    {
        // A client passed in by the caller is left open for the caller to dispose.
        if (_ownsHttpClient)
            _httpClient.Dispose();
    }
}

/// <summary>
/// Body of POST api/gospel/requests.
/// </summary>
public sealed class GospelChangeRequestBody
{
    /// <summary>
    /// Defaults to a new registration; SubmitGospelChangeRequestAsync always overwrites it with the
    /// song's pending request type.
    /// </summary>
    [JsonPropertyName("request_type")] public string RequestType { get; set; } = GospelChangeRequestTypes.Create;
    [JsonPropertyName("uuid")] public string Uuid { get; set; } = string.Empty;
    [JsonPropertyName("number")] public int Number { get; set; }
    [JsonPropertyName("title")] public string Title { get; set; } = string.Empty;
    [JsonPropertyName("category")] public string? Category { get; set; }
    [JsonPropertyName("final_amen")] public bool FinalAmen { get; set; }
    [JsonPropertyName("source_attribution")] public string? SourceAttribution { get; set; }
    [JsonPropertyName("copyright_consent_at")] public string? CopyrightConsentAt { get; set; }
    /// <summary>
    /// Starts as an empty list, so a body with no verses serializes as an empty array rather than
    /// null.
    /// </summary>
    [JsonPropertyName("verses")] public List<GospelChangeRequestVerse> Verses { get; set; } = new();
}

/// <summary>
/// One verse entry, with its label and its text both kept as strings.
/// </summary>
public sealed class GospelChangeRequestVerse
{
    [JsonPropertyName("verse")] public string Verse { get; set; } = string.Empty;
    [JsonPropertyName("text")] public string Text { get; set; } = string.Empty;
}

// Answer of POST api/gospel/requests: {"result": true, "data": {"id": 42}}.
public sealed class GospelChangeRequestResponse
{
    [JsonPropertyName("result")] public bool Result { get; set; }
    /// <summary>
    /// Stays null when the answer has no data, and the submit call treats that as a failure.
    /// </summary>
    [JsonPropertyName("data")] public GospelChangeRequestCreated? Data { get; set; }
}

public sealed class GospelChangeRequestCreated
{
    [JsonPropertyName("id")] public int Id { get; set; }
}

[JsonSerializable(typeof(UpdateCheckRequest))]
[JsonSerializable(typeof(UpdateCheckResponse))]
[JsonSerializable(typeof(GospelChangeRequestBody))]
[JsonSerializable(typeof(GospelChangeRequestResponse))]
[JsonSerializable(typeof(MyChangeRequestsResponse))]
internal partial class ApiJsonContext : JsonSerializerContext;
