using System;
using System.Diagnostics;
using System.Threading;
using Avalonia.Threading;
using ReactiveUI;
using ReactiveUI.Primitives;
using Serilog;
using EvriTro.Services;
using EvriTro.Services.Auth;

namespace EvriTro.ViewModels;

/// <summary>
/// Drives the login dialog: runs the device-code sign-in flow, shows the one-time
/// code and verification URL, then reports the result.
/// </summary>
public sealed class LoginViewModel : ViewModelBase, IDeviceCodePresenter, IDisposable
{
    private readonly IAuthService _auth;
    private CancellationTokenSource? _cts;
    // Each sign-in attempt gets a generation number so a late completion of a
    // superseded attempt cannot update the view model.
    private int _attemptGeneration;
    private string? _userCode;
    private string? _verificationUrl;
    private bool _isPolling;
    private bool _isSuccess;
    private bool _hasError;
    private bool _canRetry;

    /// <summary>Parameterless ctor using the app-wide auth service.</summary>
    public LoginViewModel() : this(AppServices.Auth) { }

    public LoginViewModel(IAuthService auth)
    {
        _auth = auth;
        OpenBrowserCommand = ReactiveCommand.Create(OpenBrowser);
        RetryCommand = ReactiveCommand.Create(Start);
        CancelCommand = ReactiveCommand.Create(Cancel);
        CopyCodeCommand = ReactiveCommand.Create(CopyCode);
    }

    /// <summary>
    /// Raised when the flow ends: <c>true</c> = sign-in succeeded (close the dialog),
    /// <c>false</c> = cancelled (close the dialog without signing in).
    /// </summary>
    public event Action<bool>? RequestClose;

    /// <summary>
    /// Raised with text the view should put on the clipboard (the one-time code).
    /// </summary>
    public event Action<string>? CopyToClipboardRequested;

    /// <summary>
    /// The one-time user code to type on the verification site (null until the code
    /// is issued).
    /// </summary>
    public string? UserCode
    {
        get => _userCode;
        private set
        {
            this.RaiseAndSetIfChanged(ref _userCode, value);
            this.RaisePropertyChanged(nameof(HasUserCode));
        }
    }

    public bool HasUserCode => !string.IsNullOrEmpty(_userCode);

    /// <summary>
    /// The verification URL to show and open (null until the code is issued).
    /// </summary>
    public string? VerificationUrl
    {
        get => _verificationUrl;
        private set
        {
            this.RaiseAndSetIfChanged(ref _verificationUrl, value);
            this.RaisePropertyChanged(nameof(HasVerificationUrl));
        }
    }

    public bool HasVerificationUrl => !string.IsNullOrEmpty(_verificationUrl);

    private string? _statusMessage = "로그인 코드를 발급받는 중입니다...";

    /// <summary>Human-readable progress / result / error text.</summary>
    public string? StatusMessage
    {
        get => _statusMessage;
        private set => this.RaiseAndSetIfChanged(ref _statusMessage, value);
    }

    /// <summary>True while waiting for the user to complete sign-in in the browser.</summary>
    public bool IsPolling
    {
        get => _isPolling;
        private set => this.RaiseAndSetIfChanged(ref _isPolling, value);
    }

    /// <summary>True once the flow finished successfully (briefly shown before close).</summary>
    public bool IsSuccess
    {
        get => _isSuccess;
        private set => this.RaiseAndSetIfChanged(ref _isSuccess, value);
    }

    /// <summary>True when the flow failed and may be retried.</summary>
    public bool HasError
    {
        get => _hasError;
        private set => this.RaiseAndSetIfChanged(ref _hasError, value);
    }

    /// <summary>True when an error is retryable (show a "Retry" control).</summary>
    public bool CanRetry
    {
        get => _canRetry;
        private set => this.RaiseAndSetIfChanged(ref _canRetry, value);
    }

    public ReactiveCommand<RxVoid, RxVoid> OpenBrowserCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> RetryCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CancelCommand { get; }
    public ReactiveCommand<RxVoid, RxVoid> CopyCodeCommand { get; }

    /// <summary>Begin (or restart) the device-code sign-in flow.</summary>
    public void Start()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        var generation = Interlocked.Increment(ref _attemptGeneration);

        UserCode = null;
        VerificationUrl = null;
        IsPolling = false;
        IsSuccess = false;
        HasError = false;
        CanRetry = false;
        StatusMessage = "로그인 코드를 발급받는 중입니다...";

        _ = RunSignInAsync(generation, token);
    }

    private async Task RunSignInAsync(int generation, CancellationToken ct)
    {
        try
        {
            await _auth.SignInAsync(this, ct);
            // Stale guard first: a late completion of a cancelled/superseded
            // attempt must not flip IsSuccess and auto-close the dialog.
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (generation != Volatile.Read(ref _attemptGeneration) || ct.IsCancellationRequested)
                    return;
                IsPolling = false;
                IsSuccess = true;
                StatusMessage = "로그인되었습니다.";
                RequestClose?.Invoke(true);
            });
        }
        catch (DeviceCodeExpiredException)
        {
            await SetErrorAsync(generation, "코드가 만료되었습니다. 다시 시도해 주세요.", canRetry: true);
        }
        catch (DeviceCodeInvalidException)
        {
            await SetErrorAsync(generation, "로그인에 실패했습니다. 다시 시도해 주세요.", canRetry: true);
        }
        catch (OperationCanceledException)
        {
            if (!ct.IsCancellationRequested)
                await SetErrorAsync(generation, "로그인 시간이 초과되었습니다. 다시 시도해 주세요.", canRetry: true);
        }
        catch (AuthException ex)
        {
            Log.Warning(ex, "Device-code sign-in failed");
            await SetErrorAsync(generation, "로그인에 실패했습니다. 다시 시도해 주세요.", canRetry: true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Unexpected error during device-code sign-in");
            await SetErrorAsync(generation, "로그인 중 오류가 발생했습니다. 다시 시도해 주세요.", canRetry: true);
        }
    }

    private async Task SetErrorAsync(int generation, string message, bool canRetry)
    {
        await Dispatcher.UIThread.InvokeAsync(() =>
        {
            if (generation != Volatile.Read(ref _attemptGeneration))
                return;
            IsPolling = false;
            HasError = true;
            CanRetry = canRetry;
            StatusMessage = message;
        });
    }

    /// <summary>
    /// Called (possibly off the UI thread) once the one-time code is issued.
    /// The generation is snapshotted now so a code from a superseded attempt is ignored.
    /// </summary>
    public void OnCodeIssued(string userCode, string verificationUrl)
    {
        var generation = Volatile.Read(ref _attemptGeneration);
        Dispatcher.UIThread.Post(() =>
        {
            if (generation != Volatile.Read(ref _attemptGeneration))
                return;
            UserCode = userCode;
            VerificationUrl = verificationUrl;
            IsPolling = true;
            HasError = false;
            CanRetry = false;
            StatusMessage = "브라우저에서 위 코드를 입력해 로그인을 완료해 주세요.";
        });
    }

    private void CopyCode()
    {
        var code = UserCode;
        if (string.IsNullOrEmpty(code))
            return;
        CopyToClipboardRequested?.Invoke(code!);
    }

    private void OpenBrowser()
    {
        var url = VerificationUrl;
        if (string.IsNullOrEmpty(url))
            return;
        try
        {
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to open verification URL in browser");
        }
    }

    /// <summary>Close the dialog and cancel the flow (sign-in abandoned).</summary>
    private void Cancel()
    {
        _cts?.Cancel();
        RequestClose?.Invoke(false);
    }

    public void Dispose()
    {
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }
}
