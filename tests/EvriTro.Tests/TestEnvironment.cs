using EvriTro.Models;
using EvriTro.Services;
using EvriTro.Settings;
using EvriTro.ViewModels;

namespace EvriTro.Tests;

/// <summary>
/// Tests that change process-wide state (environment variables, the working directory, res/)
/// run one at a time in this collection.
/// </summary>
[CollectionDefinition("Env", DisableParallelization = true)]
public class EnvCollection;

internal static class TestEnvironment
{
    /// <summary>
    /// A fresh app-data folder, no reachable backend, and services as App.axaml.cs starts them.
    /// </summary>
    public static void StartApp()
    {
        var home = Path.Combine(Path.GetTempPath(), "evritro-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        Environment.SetEnvironmentVariable(ServerEndpoints.BaseUrlVariable, "http://127.0.0.1:1");
        AppServices.Initialize(new WindowLayouts());
    }

    private static MainWindowViewModel? _lastViewModel;

    /// <summary>
    /// A main view model over fresh services. The previous test's one is cleaned up first, so its
    /// delayed document save can't land in this test's folder.
    /// </summary>
    public static MainWindowViewModel NewMainViewModel()
    {
        _lastViewModel?.Cleanup();
        EnsureDatabases();
        StartApp();
        return _lastViewModel = new MainWindowViewModel();
    }

    /// <summary>
    /// Builds res/krv.db, hymn.db and newsong.db beside the tests from the sample texts with the
    /// program's own parsers, when they are missing.
    /// </summary>
    public static void EnsureDatabases()
    {
        var previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        try
        {
            if (!File.Exists(ResourcePaths.BibleDb)) BibleExtension.BibleParse();
            if (!File.Exists(ResourcePaths.HymnDb)) SongExtension.HymnParse();
            if (!File.Exists(ResourcePaths.NewsongDb)) SongExtension.NewSongParse();
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
        }
    }
}
