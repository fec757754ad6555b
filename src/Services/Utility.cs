using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using EvriTro.Settings;
using Serilog;

namespace EvriTro.Services;

/// <summary>
/// Locations of the user's files under the app-data folder, and reading/writing them as JSON
/// through <see cref="JsonContext"/>.
/// </summary>
public static class Utility
{
    internal const string AppFolderName = "EvriTro";
    internal const string ProfilesFileName = "Profiles.json";
    /// <summary>Legacy single-profile file, read only by <see cref="ProfileMigrator"/>.</summary>
    internal const string ProfileSettingsFileName = "ProfileSettings.json";
    internal const string DocumentsSettingsFileName = "DocumentsSettings.json";
    internal const string AppSettingsFileName = "AppSettings.json";
    internal const string LayoutSettingsFileName = "LayoutSettings.json";

    /// <summary>
    /// %APPDATA%/EvriTro (XDG_CONFIG_HOME/EvriTro or ~/.config/EvriTro on Linux). Evaluated on every
    /// call and created when missing.
    /// </summary>
    public static string GetApplicationDataPath()
    {
        // Create: without it GetFolderPath returns "" when the folder does not exist yet (e.g. no
        // ~/.config on a fresh machine), and the files would land in the working directory.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
        var path = Path.Combine(appData, AppFolderName);
        Directory.CreateDirectory(path);
        return path;
    }

    public static string GetProfilesPath() => Path.Combine(GetApplicationDataPath(), ProfilesFileName);
    public static string GetProfileSettingsPath() => Path.Combine(GetApplicationDataPath(), ProfileSettingsFileName);
    public static string GetDocumentsSettingsPath() => Path.Combine(GetApplicationDataPath(), DocumentsSettingsFileName);
    public static string GetAppSettingsPath() => Path.Combine(GetApplicationDataPath(), AppSettingsFileName);
    public static string GetLayoutSettingsPath() => Path.Combine(GetApplicationDataPath(), LayoutSettingsFileName);

    // ----- window layouts -----

    /// <summary>Null when the file is missing or unreadable (the caller starts with defaults).</summary>
    public static WindowLayouts? GetWindowLayouts()
        => TryReadJson(GetLayoutSettingsPath(), JsonContext.Default.WindowLayouts, out _);

    /// <summary>Called from a window's Closing handler, so failures are logged, never thrown.</summary>
    public static void SaveLayoutSettings(WindowLayouts layouts)
        => TryWriteJson(GetLayoutSettingsPath(), layouts, JsonContext.Default.WindowLayouts);

    // ----- profiles -----

    /// <summary>
    /// Null when the file is missing or unreadable. An unreadable file is first copied aside, since the
    /// next save replaces it.
    /// </summary>
    public static ProfileSet? GetProfiles()
    {
        var path = GetProfilesPath();
        var set = TryReadJson(path, JsonContext.Default.ProfileSet, out var readFailed);
        if (readFailed)
            AppSettingsRecovery.TryBackup(path);
        return set;
    }

    public static void SaveProfiles(ProfileSet set)
    {
        set.Version = JsonMigrator.CurrentVersion;
        TryWriteJson(GetProfilesPath(), set, JsonContext.Default.ProfileSet);
    }

    // ----- documents -----

    /// <summary>
    /// Null when the file is missing or unreadable (an unreadable file is copied aside first).
    /// </summary>
    public static DocumentsSettings? GetDocumentsSettings()
    {
        var path = GetDocumentsSettingsPath();
        var settings = TryReadJson(path, JsonContext.Default.DocumentsSettings, out var readFailed);
        if (readFailed)
            AppSettingsRecovery.TryBackup(path);
        // "documents": null in the file reads as an empty list.
        if (settings is not null)
            settings.Documents ??= [];
        return settings;
    }

    public static void SaveDocumentsSettings(DocumentsSettings settings)
    {
        settings.Version = JsonMigrator.CurrentVersion;
        TryWriteJson(GetDocumentsSettingsPath(), settings, JsonContext.Default.DocumentsSettings);
    }

    // ----- AppSettings.json -----

    /// <summary>
    /// Null with readFailed=false when the file does not exist; null with readFailed=true when it exists
    /// but cannot be read or parsed. A file holding the JSON literal null gives null with readFailed=false.
    /// </summary>
    public static AppSettings? TryLoadAppSettings(out bool readFailed)
        => TryReadJson(GetAppSettingsPath(), JsonContext.Default.AppSettings, out readFailed);

    /// <summary>
    /// Throws on failure: <see cref="GlobalSettings.Save"/> closes the persist gate on an exception.
    /// </summary>
    public static void SaveAppSettings(AppSettings settings)
    {
        settings.Version = JsonMigrator.CurrentVersion;
        WriteJson(GetAppSettingsPath(), settings, JsonContext.Default.AppSettings);
    }

    // ----- helpers -----

    internal static T? TryReadJson<T>(string path, JsonTypeInfo<T> typeInfo, out bool readFailed) where T : class
    {
        readFailed = false;
        if (!File.Exists(path))
            return null;

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize(json, typeInfo);
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            Log.Warning(ex, "설정 파일을 읽지 못했습니다: {Path}", path);
            readFailed = true;
            return null;
        }
    }

    /// <summary>
    /// Writes to a temporary file next to the target and moves it over, so an interrupted write never
    /// leaves a half-written file behind.
    /// </summary>
    internal static void WriteJson<T>(string path, T value, JsonTypeInfo<T> typeInfo)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        var json = JsonSerializer.Serialize(value, typeInfo);
        // A unique temp name, so two saves of the same file at once never share one.
        var tempPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllText(tempPath, json);
            File.Move(tempPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tempPath))
                File.Delete(tempPath);
        }
    }

    private static void TryWriteJson<T>(string path, T value, JsonTypeInfo<T> typeInfo)
    {
        try
        {
            WriteJson(path, value, typeInfo);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "설정 파일을 저장하지 못했습니다: {Path}", path);
        }
    }
}
