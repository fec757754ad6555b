using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace EvriTro.Services;

/// <summary>
/// What the client last synchronized: the hash of each database file on disk, the data version
/// the server gave, and when an update was last checked. Kept in sync.json in the app-data folder.
/// </summary>
public sealed class SyncSettings
{
    private const string FileName = "sync.json";

    public string? BibleHash { get; set; }
    public string? HymnHash { get; set; }
    public string? NewsongHash { get; set; }
    public string? GospelHash { get; set; }

    /// <summary>
    /// Empty until the first complete update, so the server always sees a version to compare.
    /// </summary>
    public string CurrentVersion { get; set; } = string.Empty;

    public DateTime? LastChecked { get; set; }

    private static string FilePath => Path.Combine(Utility.GetApplicationDataPath(), FileName);

    /// <summary>
    /// A missing or unreadable file gives empty settings, so every file counts as differing.
    /// </summary>
    public static SyncSettings Load()
    {
        var path = FilePath;
        if (!File.Exists(path))
            return new SyncSettings();

        try
        {
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize(json, SyncSettingsJsonContext.Default.SyncSettings) ?? new SyncSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Warning(ex, "Failed to read {Path}; starting with empty sync settings", path);
            return new SyncSettings();
        }
    }

    /// <summary>
    /// Written to a temporary file and moved over the old one, so a crash never leaves half a file.
    /// A failed save is logged; the next check then reports the files as differing again.
    /// </summary>
    public void Save()
    {
        var path = FilePath;
        var temp = path + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(this, SyncSettingsJsonContext.Default.SyncSettings));
            File.Move(temp, path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error(ex, "Failed to save {Path}", path);
        }
    }
}

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, WriteIndented = true)]
[JsonSerializable(typeof(SyncSettings))]
internal partial class SyncSettingsJsonContext : JsonSerializerContext;
