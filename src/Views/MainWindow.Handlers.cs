using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Notifications;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using EvriTro.Models;
using EvriTro.Services;
using EvriTro.ViewModels;
using Serilog;

namespace EvriTro.Views
{
    public partial class MainWindow : GlobalKeyHandlerWindow
    {
        /// <summary>
        /// Each early return exits quietly except the in-flight case. An exception thrown inside
        /// the try, from a dialog or from the submit call, is logged and shown as the generic
        /// submit failure toast.
        /// </summary>
        private async Task SubmitSelectedGospelAsync()
        {
            try
            {
                GospelSong? current = ViewModel.ContentPanelVM.SelectedGospel;
                if (current is null) return;

                // This is checked before the login and consent dialogs, so a repeat request for a
                // song already being submitted is refused at once rather than after the user has
                // answered both dialogs.
                if (ViewModel.IsGospelSubmitInFlight(current.Uuid))
                {
                    NotifyGospelSubmitInFlight();
                    return;
                }

                // Sign-in comes before consent, so a signed-out user first sees an information
                // toast and then the login dialog.
                if (!AppServices.Auth.IsSignedIn)
                {
                    _notificationManager.Show(new Notification(
                        "로그인이 필요합니다",
                        "복음성가를 서버에 등록 요청하려면 먼저 로그인해 주세요.",
                        NotificationType.Information));
                    LoginWindow loginWindow = new()
                    {
                        DataContext = new LoginViewModel()
                    };
                    await loginWindow.ShowDialog<bool>(this);
                    // The login dialog's bool result is ignored. Sign-in state is re-read from the
                    // auth service, so closing the dialog without signing in ends the flow with no
                    // further message.
                    if (!AppServices.Auth.IsSignedIn) return; // user canceled login
                }

                // The consent dialog starts from the song's stored source attribution. The value
                // read back from its view model after confirmation, possibly edited, is what gets
                // submitted.
                GospelCopyrightConsentViewModel consentVm = new(current.Record.SourceAttribution);
                GospelCopyrightConsentWindow consentWindow = new() { DataContext = consentVm };
                bool consented = await consentWindow.ShowDialog<bool>(this);
                if (!consented) return;

                // The submission time is captured once here, in UTC, and passed into the view
                // model.
                var now = DateTime.UtcNow;
                var outcome = await ViewModel.SubmitGospelForRegistrationAsync(
                    current.Uuid,
                    consentVm.SourceAttribution,
                    now);

                // Success, Incomplete and Ineligible each get their own message. Any other outcome
                // value falls through to the generic submit failure toast.
                switch (outcome)
                {
                    case GospelSubmitOutcome.Success:
                        _notificationManager.Show(new Notification(
                            "등록 요청 완료",
                            "복음성가 서버 등록을 요청했습니다. 관리자 승인 후 배포됩니다.",
                            NotificationType.Success));
                        break;
                    case GospelSubmitOutcome.Incomplete:
                        NotifyGospelActionFailed(
                            "등록 요청 불가",
                            "곡 정보가 불완전하여 등록 요청할 수 없습니다. 제목과 가사를 확인해 주세요.");
                        break;
                    case GospelSubmitOutcome.Ineligible:
                        NotifyGospelActionFailed(
                            "등록 요청 불가",
                            "이미 등록 요청 중이거나 서버에서 받은 곡이라 등록 요청할 수 없습니다.");
                        break;
                    default:
                        NotifyGospelSubmitFailed();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "SubmitSelectedGospelAsync failed");
                NotifyGospelSubmitFailed();
            }
        }

        /// <summary>
        /// Save, submit and delete failures all route through NotifyGospelActionFailed and differ
        /// only in their title and body text.
        /// </summary>
        private void NotifyGospelSaveFailed()
        {
            NotifyGospelActionFailed("저장 실패", "복음성가를 저장하지 못했습니다. 잠시 후 다시 시도해 주세요.");
        }

        private void NotifyGospelSubmitFailed()
        {
            NotifyGospelActionFailed(
                "등록 요청 실패",
                "복음성가 서버 등록 요청에 실패했습니다. 네트워크/로그인 상태를 확인하고 다시 시도해 주세요.");
        }

        private void NotifyGospelDeleteFailed()
        {
            NotifyGospelActionFailed("삭제 실패", "복음성가를 삭제하지 못했습니다. 잠시 후 다시 시도해 주세요.");
        }

        /// <summary>
        /// This is shown as information rather than an error. It tells the user the song is locked
        /// against editing, deletion and resubmission while its request is pending.
        /// </summary>
        private void NotifyGospelSubmitInFlight()
        {
            _notificationManager?.Show(new Notification(
                "등록 요청 진행 중",
                "서버 등록 요청이 처리되는 동안에는 이 곡을 편집·삭제하거나 다시 요청할 수 없습니다.",
                NotificationType.Information));
        }

        /// <summary>
        /// Shows an error-type toast. Because of the null-conditional call, nothing is shown while
        /// the notification manager is null.
        /// </summary>
        private void NotifyGospelActionFailed(string title, string body)
        {
            _notificationManager?.Show(new Notification(title, body, NotificationType.Error));
        }

        // The login information could not be stored securely; warn the user on the UI thread.
        private void OnAuthPersistenceFailed(object? sender, EventArgs e)
        {
            // Posting queues the toast on the UI thread and lets the raising thread return without
            // waiting for it.
            Dispatcher.UIThread.Post(() =>
            {
                _notificationManager.Show(new Notification(
                    "로그인 정보 저장 경고",
                    "로그인 정보를 안전하게 저장하지 못했습니다. " +
                    "다음 실행 시 이전 계정으로 로그인되거나 자동 로그인이 동작하지 않을 수 있습니다.",
                    NotificationType.Warning));
            });
        }

        /// <summary>
        /// Clears only the active-document selection and marks the command handled.
        /// </summary>
        private void OnSelectNone(object? sender, CommandEventArgs e)
        {
            ViewModel.ClearActiveDocument();
            e.Handled = true;
        }

        /// <summary>
        /// Nothing is cleared unless the user confirms. The save runs after the clear, so it
        /// operates on the emptied document list.
        /// </summary>
        private async void ClearDocuments_OnClick(object? sender, RoutedEventArgs e)
        {
            if (!await ConfirmDialog.ShowAsync(this, "모든 문서 삭제", "모든 문서를 삭제합니다. 되돌릴 수 없습니다. 계속할까요?"))
            {
                return;
            }

            ViewModel.ClearAllDocuments();
            ViewModel.SaveDocuments(true);
        }

        /// <summary>
        /// Builds a modal dialog in code. The result starts false and only the confirm button sets
        /// it true, so cancel, Escape (IsCancel) or closing the window all yield false. Enter
        /// triggers confirm through IsDefault.
        /// </summary>
        private async Task<bool> ShowConfirmDialog(string title, string message)
        {
            Window dialog = new()
            {
                Title = title,
                Width = 440,
                Height = 120,
                CanResize = false,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };
            Button confirmButton = new() { Content = "확인", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center, IsDefault = true };
            Button cancelButton = new() { Content = "취소", MinWidth = 80, HorizontalContentAlignment = HorizontalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), IsCancel = true };
            bool result = false;
            confirmButton.Click += (_, _) => { result = true; dialog.Close(); };
            cancelButton.Click += (_, _) => { dialog.Close(); };
            dialog.Content = new StackPanel
            {
                Margin = new Thickness(24),
                Spacing = 12,
                Children =
                {
                    new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap },
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Margin = new Thickness(0, 16, 0, 0),
                        Children = { confirmButton, cancelButton }
                    }
                }
            };
            // The result is read only after the dialog has closed, which is when the click
            // handlers have already run.
            await dialog.ShowDialog(this);
            return result;
        }

        private void OnTogglePrompt(object? sender, CommandEventArgs e)
        {
            TogglePrompt();
            e.Handled = true;
        }

        private void Prompt_OnClick(object? sender, RoutedEventArgs e)
        {
            TogglePrompt();
        }

        /// <summary>
        /// A visible prompt is hidden rather than closed, so the same window instance is reused on
        /// the next toggle. Without an active document the prompt still opens, after an
        /// informational toast.
        /// </summary>
        private void TogglePrompt()
        {
            if (_prompt is { IsVisible: true })
            {
                _prompt.Hide();
                return;
            }

            if (ViewModel.ActiveDocument is null)
            {
                _notificationManager.Show(new Notification(
                    "알림",
                    "활성화된 문서가 없어 빈 프롬프트 창을 연 상태입니다.",
                    NotificationType.Information));
            }

            EnsurePromptWindow();
            // The field can be null here because it is nullable and the Closed handler resets it.
            if (_prompt is null) return;
            // Show is called only for a hidden window. Activate then brings either an already
            // visible or a just shown prompt to the front.
            if (!_prompt.IsVisible) _prompt.Show();
            _prompt.Activate();
        }

        private void Setting_OnClick(object? sender, RoutedEventArgs e)
        {
            Setting settingWindow = new Setting();
            settingWindow.ShowDialog(this);
        }

        /// <summary>
        /// The dialog result is not read here, and a failure while opening the dialog is only
        /// logged.
        /// </summary>
        private async void LoginButton_OnClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                LoginWindow loginWindow = new()
                {
                    DataContext = new LoginViewModel()
                };
                await loginWindow.ShowDialog<bool>(this);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Login dialog failed");
            }
        }

        private async void LogoutButton_OnClick(object? sender, RoutedEventArgs e)
        {
            try
            {
                // A false result produces a warning toast, not an error. Exceptions from sign-out
                // are logged without any toast.
                bool cleanedUp = await AppServices.Auth.SignOutAsync();
                if (!cleanedUp)
                {
                    // Signed out, but the persisted login record could not be fully removed;
                    // it may auto-sign-in on the next launch.
                    _notificationManager.Show(new Notification(
                        "로그아웃 경고",
                        "로그아웃했지만 저장된 로그인 정보를 완전히 제거하지 못했습니다. " +
                        "다음 실행 시 자동 로그인될 수 있습니다.",
                        NotificationType.Warning));
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Sign-out failed");
            }
        }

        private async void PerformUpdate_OnClick(object? sender, RoutedEventArgs e)
        {
            await ViewModel.PerformUpdateAsync();
        }

        private void DismissUpdate_OnClick(object? sender, RoutedEventArgs e)
        {
            ViewModel.DismissUpdateBanner();
        }

        private void RestartNow_OnClick(object? sender, RoutedEventArgs e)
        {
            // 새 프로세스(새 dll 링크)를 띄우고 지금 프로세스를 종료한다.
            ProcessStartInfo? startInfo = BuildRestartStartInfo();
            // With no launchable path, the restart is abandoned before anything shuts down, and
            // the current process keeps running.
            if (startInfo is null)
            {
                Log.Warning("재시작 실패: 실행 경로를 확인할 수 없습니다.");
                return;
            }

            try
            {
                // Shutdown is reached only after Process.Start succeeds. A failed start returns
                // early, so the running instance is not closed.
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "새 프로세스 시작 실패");
                return;
            }

            // Under the classic desktop lifetime, Shutdown ends the whole application. Otherwise
            // only this window is closed.
            if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
            {
                lifetime.Shutdown();
            }
            else
            {
                Close();
            }
        }

        // dotnet으로 띄운 dll이면 "dotnet <dll>"로, native apphost면 그 자체를 띄운다.
        // UseShellExecute=true로 띄워 띄운 프로세스가 종료된 쉘에 묶이지 않도록 한다.
        private static ProcessStartInfo? BuildRestartStartInfo()
        {
            string? processPath = Environment.ProcessPath;
            string? entryPath = Assembly.GetEntryAssembly()?.Location;
            // For example, a process path ending in dotnet.exe gives the file name "dotnet"
            // (compared case-insensitively) and counts as the dotnet launcher. A path ending in
            // app.exe gives "app" and does not.
            bool launchedByDotnet = !string.IsNullOrEmpty(processPath) &&
                                    string.Equals(Path.GetFileNameWithoutExtension(processPath), "dotnet", StringComparison.OrdinalIgnoreCase);

            ProcessStartInfo startInfo = new()
            {
                UseShellExecute = true,
                WorkingDirectory = Environment.CurrentDirectory
            };

            // This branch requires the entry assembly to end in .dll. The new process then runs
            // the same host with the dll path and the handoff argument, as in dotnet app.dll
            // <handoff>.
            if (launchedByDotnet && !string.IsNullOrEmpty(entryPath) &&
                entryPath.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            {
                startInfo.FileName = processPath!;
                startInfo.ArgumentList.Add(entryPath);
                startInfo.ArgumentList.Add(SingleInstanceGuard.RestartHandoffArgument);
                return startInfo;
            }

            // Otherwise the process path itself is relaunched, falling back to the entry assembly
            // location only when the process path is empty. Null is returned when neither path is
            // known.
            string? exePath = !string.IsNullOrEmpty(processPath) ? processPath : entryPath;
            if (string.IsNullOrEmpty(exePath)) return null;

            startInfo.FileName = exePath;
            // Both branches pass SingleInstanceGuard.RestartHandoffArgument, which is the only
            // argument besides the dll path.
            startInfo.ArgumentList.Add(SingleInstanceGuard.RestartHandoffArgument);
            return startInfo;
        }

        private void DismissRestart_OnClick(object? sender, RoutedEventArgs e)
        {
            ViewModel.DismissRestartBanner();
        }

        private void OnHelp(object? sender, CommandEventArgs e)
        {
            Log.Debug("OnHelp");
            GuideWindow guideWindow = new GuideWindow();
            guideWindow.ShowDialog(this);
            e.Handled = true;
        }

        private void OnPrevious(object? sender, CommandEventArgs e)
        {
            Log.Debug("OnPrevious");
            // Handled takes the bool returned by ContentPanel.Previous rather than always being
            // set to true.
            e.Handled = ContentPanel.Previous();
        }

        private void OnNext(object? sender, CommandEventArgs e)
        {
            Log.Debug("OnNext");
            e.Handled = ContentPanel.Next();
        }

        private void OnPageUp(object? sender, CommandEventArgs e)
        {
            Log.Debug("OnPageUp");
            // Page navigation applies only in Hymn, NewSong and GospelSong modes. In any other
            // mode Handled is left untouched.
            if (ViewModel.ContentPanelVM.PromptMode is PromptMode.Hymn or PromptMode.NewSong
                or PromptMode.GospelSong)
            {
                e.Handled = ContentPanel.PageUp();
            }
        }

        private void OnPageDown(object? sender, CommandEventArgs e)
        {
            Log.Debug("OnPageDown");
            if (ViewModel.ContentPanelVM.PromptMode is PromptMode.Hymn or PromptMode.NewSong
                or PromptMode.GospelSong)
            {
                e.Handled = ContentPanel.PageDown();
            }
        }

        private void SearchButton_OnClick(object? sender, RoutedEventArgs e)
        {
            // Search is skipped in Memo mode. The toolbar button's enabled state is bound
            // separately to IsSearchEnabled.
            if (ViewModel.ContentPanelVM.PromptMode == PromptMode.Memo)
            {
                return;
            }

            OpenSearchWindow();
        }

        private void EnsurePromptWindow()
        {
            // Creates at most one live prompt at a time, bound to the shared
            // PromptWindowViewModel. The Closed handler nulls the field, so after a close the next
            // toggle builds a new window.
            if (_prompt is not null) return;

            _prompt = new Prompt
            {
                DataContext = ViewModel.PromptWindowViewModel
            };
            _prompt.Closed += (_, _) => { _prompt = null; };
        }
    }
}
