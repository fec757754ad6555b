using System.IO;
using Serilog;
using EvriTro.Settings;

namespace EvriTro.Services;

/// <summary>
/// Status returned after applying downloaded database files
/// </summary>
public record UpdateResult(
    bool Success,
    string Message,
    int AppliedCount = 0);

/// <summary>
/// Per-file download progress, for UI that needs to know which file is transferring
/// (e.g. a detailed status line such as "Updating Bible database... 45%").
/// A single overall ratio would hide that composition.
/// </summary>
public readonly record struct FileDownloadProgress(string FileLabel, DownloadProgress Progress);

/// <summary>
/// Database updater that downloads (synchronizes) the Bible/Hymn/Newsong/Gospel
/// SQLite files independently per file.
///
/// Each file has its own version and hash, and each can be updated on its own.
/// Three behaviors are fixed to resolve file inconsistencies on the client:
///
/// 1) Download into a staging file (".new") and replace only after a hash
///    integrity check passes. Download failures/corruption never invalidate
///    the existing file, and a client read in progress is unaffected.
/// 2) When not all verified differing files download, all staging files are
///    deleted without touching the existing files => never half-updated.
/// 3) Independent files are downloaded concurrently (shortest wall-clock time)
///    and applied at the end.
/// </summary>
public class DatabaseUpdater : IDisposable
{
    private readonly ApiClient _apiClient;

    private const string StagingSuffix = ".new";
    private const string LegacyPendingSuffix = ".pending";

    /// <summary>
    /// These labels tag progress reports and appear in log messages.
    /// </summary>
    private const string BibleLabel = "성경";
    private const string HymnLabel = "찬송가";
    private const string NewsongLabel = "새노래";
    private const string GospelLabel = "복음성가";

    private static string BibleDbPath => ResourcePaths.BibleDb;
    private static string HymnDbPath => ResourcePaths.HymnDb;
    private static string NewsongDbPath => ResourcePaths.NewsongDb;
    private static string GospelDbPath => ResourcePaths.GospelDb;

    public DatabaseUpdater()
    {
        _apiClient = new ApiClient();
    }

    /// <summary>
    /// Delete leftover staging/partial-download files at startup (before any server request).
    /// Existing .sqlite files are not touched, so the current state remains complete.
    /// </summary>
    public static void CleanupStagingFiles()
    {
        string[] bases =
        {
            BibleDbPath, HymnDbPath, NewsongDbPath, GospelDbPath
        };
        // The plain ".pending" file is not deleted here. MigrateLegacyPendingUpdates moves it into
        // place instead.
        string[] suffixes = { StagingSuffix, StagingSuffix + ".tmp", LegacyPendingSuffix + ".tmp" };

        foreach (var baseDb in bases)
        foreach (var suffix in suffixes)
            TryDelete(baseDb + suffix);
    }

    /// <summary>
    /// Relocate legacy (v2.2.x) ".pending" files in place if leftovers still exist.
    /// v2.3.0 has no pending concept, so other versions' left-behinds are treated as
    /// "an update already completed" and moved into the normal file location.
    /// The existing file is kept as .bak before it is overwritten.
    /// </summary>
    public static void MigrateLegacyPendingUpdates()
    {
        string[] bases = { BibleDbPath, HymnDbPath, NewsongDbPath, GospelDbPath };
        foreach (var baseDb in bases)
        {
            var legacy = baseDb + LegacyPendingSuffix;
            if (!File.Exists(legacy)) continue;

            try
            {
                // If the backup copy throws, the move is skipped and the .pending file stays for
                // the next attempt.
                if (File.Exists(baseDb))
                    File.Copy(baseDb, baseDb + ".bak", overwrite: true);
                File.Move(legacy, baseDb, overwrite: true);
                Log.Information("Migrated legacy pending update: {Path}", baseDb);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to migrate legacy pending update: {Pending}", legacy);
            }
        }
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not throw for a missing file, so calling this on paths that were never
        // created is harmless.
        try { File.Delete(path); }
        catch (Exception ex) { Log.Warning(ex, "Failed to remove staging file: {Path}", path); }
    }

    /// <summary>
    /// Whether the last <see cref="CheckAsync"/> reached the server, and what it answered.
    /// </summary>
    public UpdateCheckOutcome LastOutcome { get; private set; }

    /// <summary>
    /// Check for a server update (independent per file)
    /// </summary>
    public async Task<UpdateCheckData?> CheckAsync(CancellationToken ct = default)
    {
        try
        {
            var settings = SyncSettings.Load();

            // Send hashes only for files that exist locally. If the file is missing,
            // the server reports that file as a differing file.
            var localBibleHash = File.Exists(BibleDbPath) ? settings.BibleHash : null;
            var localHymnHash = File.Exists(HymnDbPath) ? settings.HymnHash : null;
            var localNewsongHash = File.Exists(NewsongDbPath) ? settings.NewsongHash : null;
            var localGospelHash = File.Exists(GospelDbPath) ? settings.GospelHash : null;

            var checkResult = await _apiClient.CheckForUpdateAsync(
                settings.CurrentVersion, localBibleHash, localHymnHash, localNewsongHash, localGospelHash, ct);
            LastOutcome = new UpdateCheckOutcome(checkResult is { Result: true }, checkResult?.Data);

            // Both "no update" and a failed check return null. LastChecked is recorded only when
            // an update is offered.
            if (checkResult is not { Result: true, Data.HasUpdate: true })
                return null;

            // Record last check time
            settings.LastChecked = DateTime.UtcNow;
            settings.Save();

            return checkResult.Data;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Update check failed");
            LastOutcome = new UpdateCheckOutcome(false, null);
            return null;
        }
    }

    /// <summary>
    /// Update ("synchronize") DBs that need an update.
    /// Concurrent download -> per-file hash verification -> apply only when all succeed.
    /// Meta is applied to the client only when every file succeeds.
    /// </summary>
    /// <param name="updateData">Update check result</param>
    /// <param name="progress">Per-file download progress</param>
    public async Task<UpdateResult> PerformUpdateAsync(
        UpdateCheckData updateData,
        IProgress<FileDownloadProgress>? progress = null,
        CancellationToken ct = default)
    {
        var files = updateData.Files;
        if (files == null)
            return new UpdateResult(false, "No file information in update data");

        // Stale staging files from an earlier run are removed before downloading, so each staging
        // path starts empty.
        CleanupStagingFiles();
        Directory.CreateDirectory(ResourcePaths.ResDirectory);

        // A single settings instance is shared by every commitHash closure and saved once at the
        // end, so nothing is persisted while other downloads may still fail.
        var settings = SyncSettings.Load();

        // Concurrently download every differing file to a staging file (".new").
        // On completion, queue a hash-update action instead of writing settings immediately
        // (settings is finalized after all succeed; applying partially means immediate fail, so the two stay consistent).
        var downloadTasks = new[]
        {
            DownloadFileAsync(files.Bible,   BibleDbPath,    BibleLabel,    h => settings.BibleHash = h),
            DownloadFileAsync(files.Hymn,    HymnDbPath,     HymnLabel,     h => settings.HymnHash = h),
            DownloadFileAsync(files.Newsong, NewsongDbPath,  NewsongLabel,  h => settings.NewsongHash = h),
            DownloadFileAsync(files.Gospel,  GospelDbPath,   GospelLabel,   h => settings.GospelHash = h),
        };

        // The four downloads run concurrently. Any .new files left behind by a path that exits
        // here are removed by CleanupStagingFiles at the start of the next update.
        var downloadResults = await Task.WhenAll(downloadTasks);

        var staged = new List<StagedFile>();
        int failCount = 0;
        foreach (var r in downloadResults)
        {
            // Each result adds to at most one of the two counts; Skipped adds to neither.
            if (r.Staged is { } s) staged.Add(s);
            if (r.Failed) failCount++;
        }

        // One or more failures => delete all staging files without touching existing files (atomicity / no half-update)
        if (failCount > 0)
        {
            foreach (var s in staged) TryDelete(s.StagingPath);
            return new UpdateResult(false, $"{failCount}개 파일 다운로드 실패. 업데이트 취소됨.");
        }

        // No files to update (hash-sync fast path: only Meta changed, or identical files => nothing to download)
        if (staged.Count == 0)
        {
            // Only the version and check time change here; no stored hash is touched.
            settings.CurrentVersion = updateData.LatestVersion;
            settings.LastChecked = DateTime.UtcNow;
            settings.Save();
            return new UpdateResult(true, "업데이트할 파일이 없습니다.");
        }

        // Apply: replace each file only after all have downloaded and passed hash verification
        int appliedCount = 0;
        foreach (var s in staged)
        {
            try
            {
                // Only one backup generation is kept, because each update overwrites the previous
                // .bak.
                if (File.Exists(s.FinalPath))
                    File.Copy(s.FinalPath, s.FinalPath + ".bak", overwrite: true);

                File.Move(s.StagingPath, s.FinalPath, overwrite: true);
                // The hash is committed only after the move succeeds, so a stored hash always
                // describes the file now on disk. A file whose move fails keeps its old hash, and
                // the next check reports it as differing again.
                s.CommitHash(s.Hash);
                appliedCount++;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to apply {Label} ({Path})", s.Label, s.FinalPath);
                // If one replacement fails => delete that file's staging (existing file is unchanged)
                TryDelete(s.StagingPath);
            }
        }

        // Reflect Meta in CurrentVersion only when everything is applied (keeps consistency)
        if (appliedCount == staged.Count)
            settings.CurrentVersion = updateData.LatestVersion;

        // This saves even after a partial apply. Hashes of the files that were moved are kept, but
        // CurrentVersion stays old. For example, with 3 staged and 2 applied, two hashes are
        // saved, the version is unchanged and the result reads "2/3".
        settings.LastChecked = DateTime.UtcNow;
        settings.Save();

        Log.Information("Applied {Count}/{Total} file(s) for v{Version}",
            appliedCount, staged.Count, updateData.LatestVersion);

        if (appliedCount < staged.Count)
        {
            return new UpdateResult(false,
                $"{appliedCount}/{staged.Count}개 파일 적용. {staged.Count - appliedCount}개 실패.",
                appliedCount);
        }

        return new UpdateResult(true,
            $"{appliedCount}개 파일 업데이트 완료. 새 데이터는 다음 실행 시 사용됩니다.",
            appliedCount);

        // The server tells us this file differs => download it, reporting byte progress
        // tagged with the file's label.
        async Task<DownloadResult> DownloadFileAsync(
            UpdateFileInfo? info,
            string finalPath,
            string label,
            Action<string> commitHash)
        {
            // Files that need no update, or that lack a path or hash, count neither as staged nor
            // as failed.
            if (info is not { NeedsUpdate: true, Path: not null, Hash: not null })
                return DownloadResult.Skipped;

            var stagingPath = finalPath + StagingSuffix;

            // Within this file, feed byte progress into its own file-name closure.
            IProgress<DownloadProgress>? fileProgress = progress is null
                ? null
                : new Progress<DownloadProgress>(p => progress.Report(new FileDownloadProgress(label, p)));

            // fileProgress is created before any await in this call chain, so Progress<T> posts
            // its reports to the caller's synchronization context, such as the UI thread.
            var ok = await _apiClient.DownloadDatabaseAsync(info.Path, stagingPath, info.Hash, fileProgress, ct);
            if (!ok)
            {
                Log.Error("Failed to download {Label} DB update", label);
                return DownloadResult.Fail;
            }

            return DownloadResult.Success(new StagedFile(stagingPath, finalPath, info.Hash, label, commitHash));
        }
    }

    /// <summary>
    /// File in the staging stage: the server hash passed, but the local hash is not committed yet
    /// (to avoid writing settings while other files may still fail).
    /// </summary>
    private readonly record struct StagedFile(
        string StagingPath,
        string FinalPath,
        string Hash,
        string Label,
        Action<string> CommitHash);

    /// <summary>
    /// Per-file download outcome: the staged file on success, Fail on failure, Skipped on skip.
    /// </summary>
    private readonly record struct DownloadResult(StagedFile? Staged, bool Failed)
    {
        /// <summary>
        /// Skipped and Fail are shared instances; only Success creates a new result.
        /// </summary>
        public static DownloadResult Skipped { get; } = new(null, false);
        public static DownloadResult Fail { get; } = new(null, true);
        public static DownloadResult Success(StagedFile staged) => new(staged, false);
    }

    public void Dispose()
    {
        _apiClient.Dispose();
    }
}
