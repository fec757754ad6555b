/*
 * Holds app-wide preferences stamped with the current settings version.
 */
namespace EvriTro.Settings;

public class AppSettings
{
    public string Version { get; set; } = JsonMigrator.CurrentVersion;
    public bool AutoCopyToClipboard { get; set; }
    public string? LastSeenVersion { get; set; }
}
