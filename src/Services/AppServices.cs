using EvriTro.Services.Auth;
using EvriTro.Settings;

namespace EvriTro.Services;

/// <summary>
/// App-wide service locator. <see cref="Initialize"/> runs once at start (App.OnFrameworkInitializationCompleted)
/// before any window is created; the members are read from then on.
/// </summary>
public static class AppServices
{
    private static bool _canSafelyPersistAppSettings = true;

    public static IAuthService Auth { get; private set; } = null!;
    public static IProfileService Profiles { get; private set; } = null!;
    public static IGlobalSettings Settings { get; private set; } = null!;
    public static CommandManager? Commands { get; private set; }
    public static WindowLayouts WindowLayouts { get; private set; } = new();

    public static bool IsInitialized { get; private set; }

    /// <summary>
    /// True when no user state file existed at launch (set once by App before any migration).
    /// </summary>
    public static bool IsCleanInstall { get; private set; }

    /// <summary>
    /// False while AppSettings.json is in a state where writing defaults could destroy the user's data
    /// (unreadable and not backed up). Starts open.
    /// </summary>
    public static bool CanSafelyPersistAppSettings => _canSafelyPersistAppSettings;

    public static void Initialize(WindowLayouts layouts)
    {
        WindowLayouts = layouts;
        Profiles = new ProfileService();
        Settings = new GlobalSettings();
        Commands = new CommandManager();
        Auth = new AuthService();
        IsInitialized = true;
        Serilog.Log.Debug("AppServices initialized");
    }

    public static void SetIsCleanInstall(bool isCleanInstall) => IsCleanInstall = isCleanInstall;

    public static void SetCanSafelyPersistAppSettings(bool canPersist)
    {
        if (_canSafelyPersistAppSettings != canPersist)
            Serilog.Log.Information("AppSettings.json 저장 허용 상태 변경: {CanPersist}", canPersist);
        _canSafelyPersistAppSettings = canPersist;
    }
}
