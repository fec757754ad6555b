/*
 * Tests settings persistence and version checks, each giving itself a new temp app-data folder so
 * no test sees another's AppSettings.json. They check that loading tells a missing file from a
 * malformed one, and that a malformed file is copied aside. They also check the process-wide
 * AppServices gate, which stops GlobalSettings.Save from overwriting an unreadable file and opens
 * again once the file parses. The class runs in the Env collection because it changes environment
 * variables and that static gate.
 */
using EvriTro.Services;
using EvriTro.Settings;

namespace EvriTro.Tests;

internal static class AppDataFolder
{
    /// <summary>Points the app-data folder at a fresh temp dir and returns Utility's path inside it.</summary>
    public static string Fresh()
    {
        // A new GUID per call gives each test its own directory. The variable is set before
        // Utility is asked for the path, so the returned path is read after the change.
        var home = Path.Combine(Path.GetTempPath(), "evritro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        return Utility.GetApplicationDataPath();
    }
}

/// <summary>
/// AppSettings.json reading, the save gate with its recovery, and version comparison.
/// </summary>
[Collection("Env")]
public class SettingsTests
{
    [Fact]
    public void HasMajorBump_ComparesMajorParts_AndIgnoresJunk()
    {
        // The cases expect a differing major part to count in either direction (1 against 2, 3
        // against 2). They also expect a leading v and a pre-release suffix to be read past, and
        // unparsable or empty text to give false instead of throwing.
        Assert.True(VersionCompare.HasMajorBump("1.9.0", "2.3.0"));
        Assert.False(VersionCompare.HasMajorBump("2.0.1", "2.3.0"));
        Assert.True(VersionCompare.HasMajorBump("v3.0.0-beta", "2.3.0"));
        Assert.False(VersionCompare.HasMajorBump("garbage", "2.3.0"));
        Assert.False(VersionCompare.HasMajorBump("", "2.3.0"));
    }

    [Fact]
    public void TryLoadAppSettings_TellsMissingFromUnreadable()
    {
        AppDataFolder.Fresh();
        // Both cases return null; only the failed flag says whether the file was absent (false) or
        // present but not JSON (true).
        Assert.Null(Utility.TryLoadAppSettings(out var failed));
        Assert.False(failed);

        File.WriteAllText(Utility.GetAppSettingsPath(), "{ not json");
        Assert.Null(Utility.TryLoadAppSettings(out failed));
        Assert.True(failed);
    }

    [Fact]
    public void TryBackup_CopiesTheFileAsideUnderDistinctNames()
    {
        var dir = AppDataFolder.Fresh();
        var path = Path.Combine(dir, "AppSettings.json");
        // With no file there is nothing to copy, so the backup reports false.
        Assert.False(AppSettingsRecovery.TryBackup(path));

        File.WriteAllText(path, "{ broken");
        Assert.True(AppSettingsRecovery.TryBackup(path));
        // Two backups of the same file must not collide. The glob then finds two copies holding
        // the original text, and the source file stays in place.
        Assert.True(AppSettingsRecovery.TryBackup(path));

        var backups = Directory.GetFiles(dir, "AppSettings.json.corrupt-*.bak");
        Assert.Equal(2, backups.Length);
        Assert.All(backups, b => Assert.Equal("{ broken", File.ReadAllText(b)));
        Assert.True(File.Exists(path));
    }

    [Fact]
    public void ClosedGate_BlocksSaving_UntilTheFileReadsAgain()
    {
        AppDataFolder.Fresh();
        var path = Utility.GetAppSettingsPath();
        File.WriteAllText(path, "{ broken");
        // The gate is static process state, so the finally block reopens it for later tests.
        AppServices.SetCanSafelyPersistAppSettings(false);
        try
        {
            var settings = new GlobalSettings();
            var failures = 0;
            settings.SavePersistFailed += (_, _) => failures++;
            settings.AutoCopyToClipboard = true;

            settings.Save();
            // The blocked save raises SavePersistFailed once and leaves the broken text untouched.
            Assert.Equal(1, failures);
            Assert.Equal("{ broken", File.ReadAllText(path));
            Assert.False(AppServices.CanSafelyPersistAppSettings);

            File.WriteAllText(path, """{"autoCopyToClipboard":false,"lastSeenVersion":"2.0.0"}""");
            settings.Save();
            // No new failure: the file now parses, so the save goes through and reopens the gate.
            Assert.Equal(1, failures);
            Assert.True(AppServices.CanSafelyPersistAppSettings);
            var saved = Utility.TryLoadAppSettings(out _)!;
            Assert.True(saved.AutoCopyToClipboard);
            // Only what this session set is written; the rest of the file is kept.
            Assert.Equal("2.0.0", saved.LastSeenVersion);
        }
        finally
        {
            AppServices.SetCanSafelyPersistAppSettings(true);
        }
    }

    [Fact]
    public void Save_OverUnreadableFile_BacksItUpFirst()
    {
        var dir = AppDataFolder.Fresh();
        File.WriteAllText(Utility.GetAppSettingsPath(), "{ broken");
        var settings = new GlobalSettings { LastSeenVersion = "2.3.0" };

        // With the gate open, saving over unreadable text first copies it to one corrupt backup,
        // then writes a file that loads without failure.
        settings.Save();

        Assert.Equal("{ broken", File.ReadAllText(Assert.Single(Directory.GetFiles(dir, "*.corrupt-*.bak"))));
        Assert.Equal("2.3.0", Utility.TryLoadAppSettings(out var failed)!.LastSeenVersion);
        Assert.False(failed);
        Assert.True(AppServices.CanSafelyPersistAppSettings);
    }
}
