using System;
using EvriTro.Settings;

namespace EvriTro.Services;

internal sealed class GlobalSettings : IGlobalSettings
{
    private bool _autoCopyToClipboard;
    private string? _lastSeenVersion;

    /// <summary>이번 세션에서 (값 변경 유무와 관계없이) Set 한 적 있으면 true — Save 가 디스크에 쓰기.</summary>
    private bool _autoCopyChanged;

    private bool _lastSeenVersionChanged;

    public bool AutoCopyToClipboard
    {
        get => _autoCopyToClipboard;
        set
        {
            _autoCopyChanged = true;
            if (_autoCopyToClipboard == value) return;
            _autoCopyToClipboard = value;
            AutoCopyToClipboardChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public event EventHandler? AutoCopyToClipboardChanged;
    public event EventHandler? SavePersistFailed;

    public string? LastSeenVersion
    {
        get => _lastSeenVersion;
        set
        {
            _lastSeenVersionChanged = true;
            _lastSeenVersion = value;
        }
    }

    internal void LoadFromDisk(AppSettings snapshot)
    {
        _autoCopyToClipboard = snapshot.AutoCopyToClipboard;
        _lastSeenVersion = snapshot.LastSeenVersion;
    }

    public void Save()
    {
        if (!AppServices.CanSafelyPersistAppSettings && !AppSettingsRecovery.TryReevaluatePersistGate())
        {
            Serilog.Log.Warning("AppSettings.json 디스크 상태가 안전하지 않아 저장을 건너뜁니다 (다음 정상 실행에서 회복 시도)");
            SavePersistFailed?.Invoke(this, EventArgs.Empty);
            return;
        }

        // Save 시점 파일 snapshot의 graceful recover 케이스에 자동 백업.
        try
        {
            var snapshot = Utility.TryLoadAppSettings(out var gracefulRecover);
            if (gracefulRecover)
            {
                if (!AppSettingsRecovery.TryBackup(Utility.GetAppSettingsPath()))
                {
                    // 백업 실패 시 쓰기 진행 금지 + 게이트 닫기
                    AppServices.SetCanSafelyPersistAppSettings(false);
                    SavePersistFailed?.Invoke(this, EventArgs.Empty);
                    return;
                }

                snapshot = null;
            }

            snapshot ??= new AppSettings();

            // 이번 세션에서 Set 한 property만 스냅샷에 반영 — 다른 프로세스가 바꾼 값을
            // 의도치 않게 덮어쓰지 않도록. 파일을 읽지 못했으면 메모리 값 전부를 씀.
            if (_autoCopyChanged || gracefulRecover) snapshot.AutoCopyToClipboard = AutoCopyToClipboard;
            if (_lastSeenVersionChanged || gracefulRecover) snapshot.LastSeenVersion = LastSeenVersion;
            Utility.SaveAppSettings(snapshot);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "AppSettings.json 저장 중 예외 발생");
            AppServices.SetCanSafelyPersistAppSettings(false);
            SavePersistFailed?.Invoke(this, EventArgs.Empty);
        }
    }
}
