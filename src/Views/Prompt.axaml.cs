/*
 * A prompt window copies the active profile's font family, text alignment and font size into
 * window resources, and keeps content padding proportional to its size. The constructor subscribes
 * to profile, active-profile and settings-save events, and OnClosing removes those subscriptions
 * again. When the active profile switches, the content border plays a fade that a later switch or
 * closing cancels. When settings fail to persist, a warning toast is shown. Keys and mouse drag
 * the window, toggle maximize, close it, or change the profile's font size.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using EvriTro.Models;
using EvriTro.Services;
using EvriTro.ViewModels;
using Serilog;
using EvriTro.Settings;
using EvriTro.Views.Animations;

namespace EvriTro.Views
{
    public partial class Prompt : GlobalKeyHandlerWindow
    {
        /// <summary>
        /// Token source for the current profile-switch fade. It is replaced on each switch, and it
        /// is cancelled and set to null when the window closes.
        /// </summary>
        private CancellationTokenSource? _profileFadeCts;
        private readonly WindowNotificationManager _notificationManager;

        /// <summary>
        /// Evaluated on every access, so it returns whichever profile AppServices currently marks
        /// active, not one cached at construction.
        /// </summary>
        private Profile Profile => AppServices.Profiles.Active;
        private WindowLayouts WindowLayouts => AppServices.WindowLayouts;

        public Prompt() 
        {
            InitializeComponent();
            // Padding is recomputed on every resize. It is also set once now from the current
            // Bounds, so the resource exists before the first SizeChanged fires.
            SizeChanged += (_, args) => Resources["PromptPadding"] = CalculatePadding(args.NewSize);
            Resources["PromptPadding"] = CalculatePadding(Bounds.Size);
            ApplyProfileToResources();

            Profile.PropertyChanged += ProfileOnPropertyChanged;
            AppServices.Profiles.ActiveChanged += OnProfileActiveChanged;

            // With MaxItems set to 1, only one toast is visible at a time, at the top center of
            // this window.
            _notificationManager = new WindowNotificationManager(this)
            {
                Position = NotificationPosition.TopCenter,
                MaxItems = 1,
            };
            AppServices.Settings.SavePersistFailed += OnSettingsSavePersistFailed;

            PrepareLayout();
        }

        private void ProfileOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Each of the three handled properties reapplies all three resources. Other property
            // names are ignored.
            switch (e.PropertyName)
            {
                case nameof(Profile.FontFamily):
                    ApplyProfileToResources();
                    break;
                case nameof(Profile.TextAlignment):
                    ApplyProfileToResources();
                    Log.Debug("Prompt Profile.TextAlignment {Profile.TextAlignment}", Profile.TextAlignment);
                    break;
                case nameof(Profile.FontSize):
                    ApplyProfileToResources();
                    break;
            }
        }

        private void OnProfileActiveChanged(object? sender, EventArgs e)
        {
            // The previous fade is cancelled and disposed before a new token is made, so only the
            // newest fade keeps a live token. The returned task is discarded.
            _profileFadeCts?.Cancel();
            _profileFadeCts?.Dispose();
            _profileFadeCts = new CancellationTokenSource();
            _ = ProfileFadeAnimation.PlayAsync(PromptContentBorder, _profileFadeCts.Token);
        }

        private void OnSettingsSavePersistFailed(object? sender, EventArgs e)
        {
            // 설정 창이 열려 있을 때는 닫는 트리거에 반복적으로 토스트가 뜨지 않도록.
            if (Setting.IsAnyOpen)
            {
                return;
            }
            _notificationManager.Show(new Notification("저장하지 못했습니다",
                "AppSettings.json을 저장할 수 없습니다 (파일이 잠겨 있거나 손상되었을 수 있음). 현재 세션에는 적용되지만 다음 실행 시 이전 값으로 돌아갈 수 있습니다.",
                NotificationType.Warning));
        }

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            Log.Debug("Prompt OnClosing");
            Profile.PropertyChanged -= ProfileOnPropertyChanged;
            AppServices.Profiles.ActiveChanged -= OnProfileActiveChanged;
            AppServices.Settings.SavePersistFailed -= OnSettingsSavePersistFailed;
            _profileFadeCts?.Cancel();
            _profileFadeCts?.Dispose();
            _profileFadeCts = null;
            // Full opacity is restored in case the cancelled fade stopped partway.
            if (PromptContentBorder != null)
            {
                PromptContentBorder.Opacity = 1;
            }

            base.OnClosing(e);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Enter toggles between maximized and normal, and the key is marked handled before the
            // base class sees it.
            if (e.Key == Key.Enter)
            {
                WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
                e.Handled = true;
            }
            base.OnKeyDown(e);
        }
        private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Events raised with a child control as sender are ignored.
            if (!Equals(sender, this))
            {
                return;
            }
            var pointerPoint = e.GetCurrentPoint(this);
            var props = pointerPoint.Properties;

            if (props.IsLeftButtonPressed)
            {
                BeginMoveDrag(e);
            }
            else if (props.IsRightButtonPressed)
            {
                // This is an exact match, so Ctrl+Shift with a right click toggles maximize
                // instead of closing.
                if (e.KeyModifiers == KeyModifiers.Control)
                {
                    Close();
                }
                else
                {
                    WindowState = WindowState == WindowState.Maximized
                        ? WindowState.Normal
                        : WindowState.Maximized;
                }
            }
        }
        
        private void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            if (!Equals(sender, this))
            {
                return;
            }
            var delta = e.Delta.Y;
            // Only a lone Ctrl or a lone Shift changes the step. Any combination of modifiers
            // falls back to 1.
            var speedMultiply = e.KeyModifiers switch
            {
                KeyModifiers.Control => 5,
                KeyModifiers.Shift => 10,
                _ => 1,
            };
            // For example, size 12 with a wheel delta of -1 while holding Ctrl gives 12 - 5 = 7,
            // which the check below raises to 10.
            Profile.FontSize += delta * speedMultiply;
            if (Profile.FontSize < 10d)
            {
                Profile.FontSize = 10d;
            }
        }
        private void ApplyProfileToResources()
        {
            Resources["PromptFontFamily"] = Profile.FontFamily;
            Resources["PromptTextAlignment"] = Profile.TextAlignment;
            Resources["PromptFontSize"] = Profile.FontSize;
        }
        private void Control_OnLoaded(object? sender, RoutedEventArgs e)
        {
            Log.Debug("Control_OnLoaded {IsLoaded}", IsLoaded);
        }

        private Thickness CalculatePadding(Size size)
        {
            // NaN dimensions produce zero padding instead of a NaN thickness.
            if (double.IsNaN(size.Width) || double.IsNaN(size.Height))
            {
                return new Thickness(0);
            }
            // The padding is 2% of width on the left and right and 2% of height on the top and
            // bottom; an 800x400 window gets 16 and 8.
            return new Thickness(size.Width * 0.02d, size.Height * 0.02d);
        }
    }
}
