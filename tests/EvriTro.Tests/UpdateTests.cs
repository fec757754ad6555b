/*
 * Tests the database update flow end to end against an HttpListener on a free loopback port. The
 * listener answers POST api/db/check by comparing the hashes the client sends with its own, and
 * serves generated file bytes. Each test instance moves any existing res/ databases to a temp
 * folder, gives itself a fresh XDG_CONFIG_HOME and points the base-URL variable at this server.
 * Dispose deletes what the test left and moves the saved files back. A separate test checks the
 * mutex wait of a restart handoff.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EvriTro.Services;
using Xunit;

namespace EvriTro.Tests;

/// <summary>
/// The database update job through DatabaseUpdater and ApiClient against a server answering from
/// this test, and the restart handoff through SingleInstanceGuard.
/// </summary>
[Collection("Env")]
public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// Each entry joins three things: the JSON key used in the check request and answer (key +
    /// "_hash", files[key]), the file name served under api/db/files/, and the local path. The path
    /// is a lambda, so ResourcePaths is read each time it is used.
    /// </summary>
    private static readonly (string Key, string Name, Func<string> Path)[] Files =
    [
        ("bible", "krv.db", () => ResourcePaths.BibleDb),
        ("hymn", "hymn.db", () => ResourcePaths.HymnDb),
        ("newsong", "newsong.db", () => ResourcePaths.NewsongDb),
        ("gospel", "gospel.db", () => ResourcePaths.GospelDb),
    ];

    /// <summary>
    /// Holding folder for databases moved out of res/ while this test runs; the GUID keeps each
    /// instance's folder separate.
    /// </summary>
    private readonly string _saved = Path.Combine(Path.GetTempPath(), "evritro-tests", "res-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Captured before the constructor overrides it, so Dispose can put the variable back.
    /// </summary>
    private readonly string? _previousServer = Environment.GetEnvironmentVariable(ServerEndpoints.BaseUrlVariable);
    private readonly Server _server = new();

    public UpdateTests()
    {
        // res/ beside the tests may hold databases other tests built: set them aside for this test.
        Directory.CreateDirectory(_saved);
        // Includes .bak and .new leftovers, so the update starts with no local files at all.
        foreach (var path in ResFiles().Where(File.Exists))
            File.Move(path, Path.Combine(_saved, Path.GetFileName(path)));

        var home = Path.Combine(Path.GetTempPath(), "evritro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable(ServerEndpoints.BaseUrlVariable, _server.BaseUrl);
    }

    public void Dispose()
    {
        _server.Dispose();
        Environment.SetEnvironmentVariable(ServerEndpoints.BaseUrlVariable, _previousServer);
        // Removes every database, backup and staging file this test produced before the saved ones
        // return.
        foreach (var path in ResFiles())
            File.Delete(path);
        // Runs after the deletes above, so restored files are not removed again.
        foreach (var saved in Directory.GetFiles(_saved))
            File.Move(saved, Path.Combine(ResourcePaths.ResDirectory, Path.GetFileName(saved)));
        Directory.Delete(_saved);
    }

    /// <summary>
    /// For every database, yields the file itself and its .bak and .new siblings.
    /// </summary>
    private static IEnumerable<string> ResFiles() => Files.SelectMany(f => new[] { f.Path(), f.Path() + ".bak", f.Path() + ".new" });

    [Fact]
    public async Task Update_downloads_the_missing_files_with_progress_and_the_next_check_offers_nothing()
    {
        // The gospel file comes without Content-Length, so its progress has no percent.
        _server.Chunked.Add("gospel.db");
        using var updater = new DatabaseUpdater();

        // The fresh folders hold no databases and no saved hashes, so the check should offer an
        // update.
        var update = await updater.CheckAsync(TestContext.Current.CancellationToken);

        Assert.NotNull(update);
        Assert.Equal(Server.Version, update.LatestVersion);
        // Every hash field the client sent must be null, matching the empty local state.
        Assert.All(_server.LastCheck!.Where(p => p.Key.EndsWith("_hash")), p => Assert.Null(p.Value));

        var reports = new ConcurrentQueue<FileDownloadProgress>();
        var result = await updater.PerformUpdateAsync(update, new SyncProgress(reports.Enqueue), TestContext.Current.CancellationToken);

        Assert.True(result.Success, result.Message);
        // All four files were applied.
        Assert.Equal(4, result.AppliedCount);
        var settings = SyncSettings.Load();
        Assert.Equal(Server.Version, settings.CurrentVersion);
        Assert.Equal(_server.Hash("krv.db"), settings.BibleHash);
        Assert.Equal(_server.Hash("gospel.db"), settings.GospelHash);
        foreach (var (_, name, path) in Files)
        {
            // Each local file must equal the served bytes, and no .new staging file may remain.
            Assert.Equal(_server.Content[name], File.ReadAllBytes(path()));
            Assert.False(File.Exists(path() + ".new"));
        }

        // Progress<T> delivers reports asynchronously; wait for each file's last one.
        var sizes = new Dictionary<string, long> { ["성경"] = 300_000, ["복음성가"] = 5_000 };
        // Polls up to 100 times at 50 ms, about five seconds, until the last report for each file
        // has arrived. The 300,000-byte label belongs to krv.db; the 5,000-byte one belongs to the
        // chunked gospel.db.
        for (var i = 0; i < 100 && !sizes.All(s => reports.Any(r => r.FileLabel == s.Key && r.Progress.BytesReceived == s.Value)); i++)
            await Task.Delay(50, TestContext.Current.CancellationToken);
        Assert.Contains(reports, r => r.FileLabel == "성경" && r.Progress.Percent == 100 && r.Progress.TotalBytes == sizes["성경"]);
        Assert.Contains(reports, r => r.FileLabel == "복음성가" && r.Progress.BytesReceived == sizes["복음성가"]);
        // With no Content-Length the total is unknown, so no gospel report may carry a percent.
        Assert.All(reports.Where(r => r.FileLabel == "복음성가"), r => Assert.Null(r.Progress.Percent));

        // The client's hashes now match the advertised ones and its version equals Version, so
        // has_update is false. CheckAsync returns null, yet the check still counts as successful.
        Assert.Null(await updater.CheckAsync(TestContext.Current.CancellationToken));
        Assert.True(updater.LastOutcome.Succeeded);
        Assert.True(updater.LastOutcome.GospelConfirmedCurrent);
        Assert.Equal(_server.Hash("hymn.db"), (string?)_server.LastCheck!["hymn_hash"]);
    }

    [Fact]
    public async Task A_file_whose_hash_does_not_match_cancels_the_update_and_the_old_files_stay()
    {
        Directory.CreateDirectory(ResourcePaths.ResDirectory);
        var old = new SyncSettings { CurrentVersion = "2026.1.0" };
        foreach (var (_, _, path) in Files)
            File.WriteAllText(path(), "old " + Path.GetFileName(path()));
        // "0000" matches no advertised hash, so every file needs an update.
        old.BibleHash = old.HymnHash = old.NewsongHash = old.GospelHash = "0000";
        old.Save();
        // Gospel's advertised hash is taken from bytes other than those served, so its download
        // fails verification.
        _server.AdvertisedHash["gospel.db"] = Convert.ToHexStringLower(SHA256.HashData("other"u8));
        using var updater = new DatabaseUpdater();

        var update = await updater.CheckAsync(TestContext.Current.CancellationToken);
        Assert.NotNull(update);
        // A null progress sink must be accepted.
        var result = await updater.PerformUpdateAsync(update, null, TestContext.Current.CancellationToken);

        Assert.False(result.Success);
        // One bad file stops the whole update. Nothing is applied, every old file and saved hash
        // is kept, and no staging file is left.
        Assert.Equal(0, result.AppliedCount);
        foreach (var (_, _, path) in Files)
        {
            Assert.Equal("old " + Path.GetFileName(path()), File.ReadAllText(path()));
            Assert.False(File.Exists(path() + ".new"));
        }
        var settings = SyncSettings.Load();
        Assert.Equal("2026.1.0", settings.CurrentVersion);
        Assert.Equal("0000", settings.GospelHash);
        Assert.Equal("0000", settings.BibleHash);
    }

    [Fact]
    public async Task A_failed_check_offers_nothing_and_is_recorded_as_failed()
    {
        // The server then answers the check with status 500 and no body.
        _server.FailChecks = true;
        using var updater = new DatabaseUpdater();

        Assert.Null(await updater.CheckAsync(TestContext.Current.CancellationToken));
        Assert.False(updater.LastOutcome.Succeeded);
        Assert.False(updater.LastOutcome.GospelConfirmedCurrent);
    }

    [Fact]
    public void A_restarted_instance_waits_for_the_old_one_to_release_the_mutex()
    {
        var name = "EvriTro-test-" + Guid.NewGuid().ToString("N");
        // The handoff argument is recognised and removed, leaving only the user's arguments.
        var startup = SingleInstanceGuard.ParseStartupArgs([SingleInstanceGuard.RestartHandoffArgument, "memo.txt"]);
        Assert.True(startup.IsRestartHandoff);
        Assert.Equal(new[] { "memo.txt" }, startup.AppArgs);

        using var held = new ManualResetEventSlim();
        using var shutDown = new ManualResetEventSlim();
        var oldInstance = new Thread(() =>
        {
            // This thread owns the named mutex from creation, standing in for the running
            // instance.
            using var mutex = new Mutex(true, name, out _);
            held.Set();
            shutDown.Wait();
            // Holding on 300 ms after the signal makes the restarted instance actually wait for
            // the release.
            Thread.Sleep(300);
            mutex.ReleaseMutex();
        });
        oldInstance.Start();
        held.Wait(TestContext.Current.CancellationToken);

        using var single = new Mutex(false, name);
        // A user's second launch gives up at once; the restarted one waits for the release.
        Assert.False(SingleInstanceGuard.TryAcquire(single, isRestartHandoff: false));
        shutDown.Set();
        // With the handoff flag, TryAcquire waits, here up to ten seconds, and gets the mutex once
        // the old thread releases it.
        Assert.True(SingleInstanceGuard.TryAcquire(single, startup.IsRestartHandoff, TimeSpan.FromSeconds(10)));
        // The mutex was acquired on this thread, so it must be released here.
        single.ReleaseMutex();
        oldInstance.Join();
    }

    private sealed class SyncProgress(Action<FileDownloadProgress> report) : IProgress<FileDownloadProgress>
    {
        /// <summary>
        /// Invokes the callback directly on the reporting thread. The test collects into a
        /// ConcurrentQueue because reports may arrive from other threads.
        /// </summary>
        public void Report(FileDownloadProgress value) => report(value);
    }

    /// <summary>
    /// Answers api/db/check by comparing the client's hashes with its files, and serves them.
    /// </summary>
    private sealed class Server : IDisposable
    {
        /// <summary>
        /// The version the server advertises. A client whose current_version differs is told there
        /// is an update even when every hash matches.
        /// </summary>
        public const string Version = "2026.2.0";

        private readonly HttpListener _listener = new();

        public Dictionary<string, byte[]> Content { get; } = new();
        public Dictionary<string, string> AdvertisedHash { get; } = new();
        public HashSet<string> Chunked { get; } = new();
        public bool FailChecks { get; set; }
        public JsonObject? LastCheck { get; private set; }
        public string BaseUrl { get; }

        public Server()
        {
            // A fixed seed makes the generated file bytes the same on every run.
            var random = new Random(7);
            foreach (var (_, name, _) in Files)
            {
                // krv.db gets 300,000 bytes and the others 5,000, the sizes the progress checks
                // expect.
                var bytes = new byte[name == "krv.db" ? 300_000 : 5_000];
                random.NextBytes(bytes);
                Content[name] = bytes;
                // Advertised hashes start as the real SHA-256 of the content; a test may replace
                // one to force a mismatch.
                AdvertisedHash[name] = Hash(name);
            }

            // Binding to port 0 lets the system pick a free port. The probe is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            BaseUrl = $"http://127.0.0.1:{port}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            // Requests are served in the background, one at a time, until Dispose closes the
            // listener.
            _ = Task.Run(ServeAsync);
        }

        public string Hash(string name) => Convert.ToHexStringLower(SHA256.HashData(Content[name]));

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is closed, which ends the loop.
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                // Disposing the response at the end of each iteration completes it, the 404 case
                // included.
                using var response = context.Response;
                var path = context.Request.Url!.AbsolutePath;
                if (path == "/api/db/check" && context.Request.HttpMethod == "POST")
                    await AnswerCheckAsync(context);
                else if (path.StartsWith("/api/db/files/") && Content.TryGetValue(path["/api/db/files/".Length..], out var bytes))
                    await SendFileAsync(response, path["/api/db/files/".Length..], bytes);
                else
                    response.StatusCode = 404;
            }
        }

        private async Task AnswerCheckAsync(HttpListenerContext context)
        {
            if (FailChecks)
            {
                context.Response.StatusCode = 500;
                return;
            }

            // The request body is kept in LastCheck so tests can inspect the hashes the client
            // sent.
            var body = JsonNode.Parse(context.Request.InputStream)!.AsObject();
            LastCheck = body;
            var files = new JsonObject();
            var any = false;
            foreach (var (key, name, _) in Files)
            {
                var client = (string?)body[key + "_hash"];
                // A file needs updating when the client sent no hash or a different one. For
                // example, a client hash of "0000" against any real hex digest gives true.
                var needs = client is null || client != AdvertisedHash[name];
                any |= needs;
                files[key] = new JsonObject { ["needs_update"] = needs, ["path"] = "api/db/files/" + name, ["hash"] = AdvertisedHash[name] };
            }
            // has_update is true when any file needs updating or the client's current_version is
            // missing or differs from Version.
            var answer = new JsonObject
            {
                ["result"] = true,
                ["data"] = new JsonObject
                {
                    ["has_update"] = any || (string?)body["current_version"] != Version,
                    ["latest_version"] = Version,
                    ["files"] = files,
                },
            };
            var json = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.ContentType = "application/json";
            // The length is set before writing, so the JSON goes out as a fixed-length body.
            context.Response.ContentLength64 = json.Length;
            await context.Response.OutputStream.WriteAsync(json);
        }

        private async Task SendFileAsync(HttpListenerResponse response, string name, byte[] bytes)
        {
            // Chunked files go out without Content-Length, the rest with it.
            if (Chunked.Contains(name))
                response.SendChunked = true;
            else
                response.ContentLength64 = bytes.Length;
            // The body is written in two halves with a flush between, so part of it can reach the
            // client before the rest.
            await response.OutputStream.WriteAsync(bytes.AsMemory(0, bytes.Length / 2));
            await response.OutputStream.FlushAsync();
            await response.OutputStream.WriteAsync(bytes.AsMemory(bytes.Length / 2));
        }

        /// <summary>
        /// Closing the listener makes the pending GetContextAsync throw, which ends ServeAsync.
        /// </summary>
        public void Dispose() => _listener.Close();
    }
}
