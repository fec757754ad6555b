using System;
using System.IO;
using Serilog;

namespace EvriTro.Services;

/// <summary>
/// Keeps an unreadable settings file from being silently overwritten with defaults: the file is
/// copied aside before anything replaces it, and saving stays blocked (the
/// <see cref="AppServices.CanSafelyPersistAppSettings"/> gate) while no copy exists.
/// </summary>
public static class AppSettingsRecovery
{
    /// <summary>
    /// Copies the file to "&lt;name&gt;.corrupt-yyyyMMdd-HHmmss.bak" in the same folder (a counter is
    /// appended when that name is taken). False when the file is missing or the copy fails.
    /// </summary>
    public static bool TryBackup(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                Log.Warning("백업할 파일이 없습니다: {Path}", path);
                return false;
            }

            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
            var backupPath = $"{path}.corrupt-{stamp}.bak";
            for (var n = 2; File.Exists(backupPath); n++)
                backupPath = $"{path}.corrupt-{stamp}-{n}.bak";

            File.Copy(path, backupPath, overwrite: false);
            Log.Warning("읽을 수 없는 설정 파일을 백업했습니다: {Path} -> {BackupPath}", path, backupPath);
            return true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "설정 파일 백업 실패: {Path}", path);
            return false;
        }
    }

    /// <summary>
    /// Re-opens a closed persist gate when writing AppSettings.json is safe again: the file is gone
    /// (nothing to lose) or it reads to a settings object. Returns the gate's state afterwards.
    /// </summary>
    public static bool TryReevaluatePersistGate()
    {
        if (AppServices.CanSafelyPersistAppSettings)
            return true;

        var path = Utility.GetAppSettingsPath();
        if (File.Exists(path))
        {
            var settings = Utility.TryLoadAppSettings(out var readFailed);
            if (readFailed || settings is null)
                return false;
        }

        Log.Information("AppSettings.json 을 다시 읽을 수 있어 저장을 다시 허용합니다");
        AppServices.SetCanSafelyPersistAppSettings(true);
        return true;
    }
}
