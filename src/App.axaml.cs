using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using EvriTro.Services;
using EvriTro.Settings;
using EvriTro.Views;
using System;
using System.IO;

namespace EvriTro;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        AppServices.Initialize(Utility.GetWindowLayouts() ?? new WindowLayouts());
        var appDataPath = Utility.GetApplicationDataPath();
        // Runs before the migration and settings steps below, so the result reflects only the
        // files that existed at launch.
        AppServices.SetIsCleanInstall(!HasAnyUserStateFile());
        // Runs before ApplyProfileSettings so that GetProfiles reads the migrated data.
        ProfileMigrator.MigrateLegacyProfileIfNeeded(appDataPath);
        ApplyProfileSettings();
        ApplyAppSettings();

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            desktop.MainWindow = new MainWindow();

        // The task is discarded, so its failures are not observed here. It starts only after the
        // main window is assigned.
        _ = AppServices.Auth.TryRestoreAsync();

        base.OnFrameworkInitializationCompleted();
    }

    // 프로파일 셋을 디스크에서 읽어 ProfileService 에 적용한다. 비어 있으면 기본
    // 프로파일 하나를 합성해 앱이 항상 프로파일을 갖고 시작하도록 보장한다.
    private static void ApplyProfileSettings()
    {
        var set = Utility.GetProfiles();
        // A null set, null Items or an empty list all get the synthesized profile.
        if (set is null || set.Items is null || set.Items.Count == 0)
            set = CreateFallbackProfileSet();

        if (AppServices.Profiles is ProfileService profiles)
            profiles.Apply(set);
    }

    private static ProfileSet CreateFallbackProfileSet()
    {
        var profile = new ProfileEntry { Id = Guid.NewGuid().ToString("N"), Name = "기본" };
        return new ProfileSet { ActiveId = profile.Id, Items = { profile } };
    }

    // AppSettings.json(전역 값: 자동 복사·마지막 버전) 복원. 파일이 없으면 기본값을 그대로 쓴다.
    //
    // 파일은 있는데 읽기에 실패하면 손상이다. 백업을 시도하고, 백업마저 실패하면
    // 원본을 기본값으로 덮어쓰지 않도록 저장을 막는다.
    private static void ApplyAppSettings()
    {
        var path = Utility.GetAppSettingsPath();
        if (!File.Exists(path))
            return;

        var appSettings = Utility.TryLoadAppSettings(out var isReadFailed);

        if (isReadFailed)
        {
            // If the backup succeeds, saving stays allowed and the defaults are kept.
            if (!AppSettingsRecovery.TryBackup(path))
                AppServices.SetCanSafelyPersistAppSettings(false);

            return;
        }

        // A null result without a read failure also blocks saving.
        if (appSettings is null)
        {
            AppServices.SetCanSafelyPersistAppSettings(false);
            return;
        }

        // 보존하는 필드는 GlobalSettings.LoadFromDisk 한 곳에 모아 두었다.
        if (AppServices.Settings is GlobalSettings gs)
        {
            gs.LoadFromDisk(appSettings);
            return;
        }

        // 정상 경로에서는 도달하지 않는 방어 코드.
        AppServices.Settings.AutoCopyToClipboard = appSettings.AutoCopyToClipboard;
        AppServices.Settings.LastSeenVersion = appSettings.LastSeenVersion;
    }

    // 이전 사용자 데이터 파일이 하나라도 있으면 "첫 설치" 가 아니다.
    private static bool HasAnyUserStateFile()
    {
        var candidates = new[]
        {
            Utility.GetProfilesPath(),
            Utility.GetProfileSettingsPath(),
            Utility.GetDocumentsSettingsPath(),
            Utility.GetAppSettingsPath(),
            Utility.GetLayoutSettingsPath(),
            Path.Combine(Utility.GetApplicationDataPath(), "sync.json")
        };
        foreach (var path in candidates)
        {
            if (File.Exists(path))
                return true;
        }

        return false;
    }
}
