using System;
using System.IO;
using EvriTro.Settings;
using Serilog;

namespace EvriTro.Services;

/// <summary>
/// Older versions kept one profile in ProfileSettings.json. That file becomes the profile set (one
/// active entry) when no profiles file exists yet; once the profiles file is written the migration
/// never runs again. The legacy file itself is left untouched.
/// </summary>
public static class ProfileMigrator
{
    public static void MigrateLegacyProfileIfNeeded(string appDataPath)
    {
        var profilesPath = Path.Combine(appDataPath, Utility.ProfilesFileName);
        var legacyPath = Path.Combine(appDataPath, Utility.ProfileSettingsFileName);
        if (File.Exists(profilesPath) || !File.Exists(legacyPath))
            return;

        var legacy = Utility.TryReadJson(legacyPath, JsonContext.Default.ProfileSettings, out var readFailed);
        if (legacy is null)
        {
            Log.Warning("이전 프로파일 파일을 읽지 못해 마이그레이션하지 않습니다: {Path} (readFailed={ReadFailed})", legacyPath, readFailed);
            return;
        }

        var entry = new ProfileEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = string.IsNullOrWhiteSpace(legacy.Name) ? "기본" : legacy.Name,
            FontFamily = legacy.FontFamily ?? string.Empty,
            FontSize = legacy.FontSize,
            TextAlignment = legacy.TextAlignment,
        };
        var set = new ProfileSet { ActiveId = entry.Id, Items = { entry } };

        try
        {
            Utility.WriteJson(profilesPath, set, JsonContext.Default.ProfileSet);
            Log.Information("이전 프로파일을 프로파일 목록으로 옮겼습니다: {Name}", entry.Name);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "프로파일 마이그레이션 저장 실패: {Path}", profilesPath);
        }
    }
}
