using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using EvriTro.Models;
using EvriTro.Services;
using EvriTro.ViewModels;
using Serilog;

namespace EvriTro.Views;

public partial class MainWindow : GlobalKeyHandlerWindow
{
    private Prompt? _prompt;
    private readonly MainWindowViewModel ViewModel;
    private WindowNotificationManager? _notificationManager;
    // Set while the toggle is updated from settings, so the change handler
    // doesn't persist the value back.
    private bool _isSyncingAutoCopy;

    private void OnTunnelKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.PageUp && 
            e.Key != Key.PageDown &&
            e.Key != Key.Up &&
            e.Key != Key.Down)
            return;

        if (e.Source is Visual source && 
            source.FindAncestorOfType<ListBox>() is { } listBox && 
            listBox.Classes.Contains("prevent-arrows"))
        {
            OnKeyDown(e);
            e.Handled = true;
        }
    }
    
    public MainWindow()
    {
        InitializeComponent();
        
        AddHandler(KeyDownEvent, OnTunnelKeyDown, RoutingStrategies.Tunnel, handledEventsToo: true);

        var manager = AppServices.Commands;
        if (manager != null)
        {
            manager.OnHelp += OnHelp;
            manager.OnTogglePrompt += OnTogglePrompt;
            manager.OnPrevious += OnPrevious;
            manager.OnNext += OnNext;
            manager.OnFocusSearch += OnFocusSearch;
            manager.OnSelectNone += OnSelectNone;
            manager.OnPageUp += OnPageUp;
            manager.OnPageDown += OnPageDown;
            manager.OnTabBible += OnTabBible;
            manager.OnTabHymn += OnTabHymn;
            manager.OnTabNewSong += OnTabNewSong;
            manager.OnTabGospelSong += OnTabGospelSong;
            manager.OnTabMemo += OnTabMemo;
            manager.OnTabNext += OnTabNext;
            manager.OnTabPrev += OnTabPrev;
            manager.OnNumberKey += OnNumberKey;
            manager.OnProfilePrev += OnProfilePrev;
            manager.OnProfileNext += OnProfileNext;
            manager.OnProfileSwitch += OnProfileSwitch;
        }

        PrepareLayout();

        MainWindowViewModel model = new MainWindowViewModel();
        ContentPanel.ViewModel = model.ContentPanelVM;

        ViewModel = model;
        DataContext = model;

        // Wire CRUD requests from ContentPanel to the gospel list. Each handler reads
        // live ContentPanelVM state (SelectedGospel) at handler-time so the bound command
        // doesn't need to carry a parameter.
        ContentPanel.GospelAddRequested += async (_, _) => await RegisterNewGospelAsync();
        ContentPanel.GospelEditRequested += async (_, _) => await EditSelectedGospelAsync();
        ContentPanel.GospelDeleteRequested += async (_, _) => await DeleteSelectedGospelAsync();
        ContentPanel.GospelSubmitRequested += async (_, _) => await SubmitSelectedGospelAsync();

        _notificationManager = new WindowNotificationManager(this)
        {
            Position = NotificationPosition.BottomCenter,
            MaxItems = 1
        };

        model.ClipboardTextRequested += OnClipboardTextRequested;
        model.NoticeRequested += (title, body) => Dispatcher.UIThread.Post(() =>
            _notificationManager?.Show(new Notification(title, body, NotificationType.Warning)));

        // Load the auto-copy toggle from settings; the sync flag keeps the change
        // handler from saving the loaded value back.
        try
        {
            _isSyncingAutoCopy = true;
            AutoCopyToggle.IsChecked = AppServices.Settings.AutoCopyToClipboard;
        }
        finally
        {
            _isSyncingAutoCopy = false;
        }

        // Subscribe to external changes so a programmatic toggle flip stays in sync.
        AppServices.Settings.AutoCopyToClipboardChanged += OnAutoCopyToClipboardChanged;
        // Saving AppSettings.json failed: the change applies to this session only,
        // so let the user know.
        AppServices.Settings.SavePersistFailed += OnSettingsSavePersistFailed;
        // Same idea for the auth session: if saving it failed, the user would be
        // logged out at the next launch with no signal.
        AppServices.Auth.SessionPersistenceFailed += OnAuthPersistenceFailed;

        // First-Opened subscription for the one-shot onboarding flow.
        if (AppServices.IsInitialized)
        {
            Opened += OnFirstOpened;
        }
    }

    private void OnSettingsSavePersistFailed(object? sender, EventArgs e)
    {
        if (Setting.IsAnyOpen) return;
        _notificationManager?.Show(new Notification(
            "저장하지 못했습니다",
            "AppSettings.json을 저장할 수 없습니다 (파일이 잠겨 있거나 손상되었을 수 있음). " +
            "현재 세션에는 적용되지만 다음 실행 시 이전 값으로 돌아갈 수 있습니다.",
            NotificationType.Warning));
    }

    private async void OnFirstOpened(object? sender, EventArgs e)
    {
        await HandleOnboardingAsync();
        NotifyMergedGospels();
    }

    /// <summary>
    /// Reconciles pending gospel submissions and shows a toast for those that were
    /// merged into the server gospel list. A single merged song gets a clickable
    /// toast offering to delete its local copy. Exceptions are logged and swallowed.
    /// </summary>
    private void NotifyMergedGospels()
    {
        try
        {
            var merged = ViewModel.ContentPanelVM.ReconcilePendingGospels();
            if (merged.Count == 0)
                return;

            if (merged.Count == 1)
            {
                var uuid = merged[0].Uuid;
                var title = merged[0].Record.Title;

                // Clicking the toast asks for confirmation before removing the local copy.
                _notificationManager?.Show(new Notification(
                    "서버에 반영됨",
                    "'" + title + "' 등록 요청이 승인되어 서버 복음성가에 반영되었습니다. 클릭하면 로컬 사본 삭제를 확인합니다.",
                    NotificationType.Success,
                    expiration: TimeSpan.FromSeconds(15),
                    onClick: () => _ = ConfirmDeleteMergedGospelAsync(uuid, title)));
            }
            else
            {
                _notificationManager?.Show(new Notification(
                    "서버에 반영됨",
                    $"{merged.Count}곡의 등록 요청이 승인되어 서버 복음성가에 반영되었습니다. 각 곡의 '반영됨' 항목을 선택해 로컬 사본을 정리할 수 있습니다.",
                    NotificationType.Success,
                    expiration: TimeSpan.FromSeconds(15)));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Merged-gospel reconciliation/notify failed");
        }
    }

    private async Task ConfirmDeleteMergedGospelAsync(string uuid, string title)
    {
        try
        {
            var confirmed = await ConfirmDialog.ShowAsync(this,
                "로컬 사본 삭제",
                $"'{title}'은(는) 서버 복음성가에 반영되었습니다. 로컬 사본을 삭제할까요? (서버 곡은 그대로 유지됩니다.)");
            if (confirmed && !ViewModel.DeleteMergedLocalCopy(uuid))
                NotifyGospelDeleteFailed();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "ConfirmDeleteMergedGospelAsync failed for {Uuid}", uuid);
        }
    }

    /// <summary>
    /// Runs the onboarding flow once per launch.
    ///
    ///   1. <see cref="AppSettings.LastSeenVersion"/> is null on a clean install
    ///      (<see cref="AppServices.IsCleanInstall"/>): open the guide window.
    ///   2. LastSeenVersion has a different MAJOR than the running build: show a toast.
    ///   3. Otherwise: no-op.
    ///
    /// Afterwards LastSeenVersion is set to the running version, if the settings
    /// file can be safely written.
    /// </summary>
    private async Task HandleOnboardingAsync()
    {
        var current = AppVersion.Current;
        var last = AppServices.Settings.LastSeenVersion;

        // Set only once the onboarding step completed, so a failure here leaves
        // LastSeenVersion untouched and the next launch retries.
        bool onboardingHandled = false;
        try
        {
            if (last is null)
            {
                if (AppServices.IsCleanInstall)
                {
                    var guide = new GuideWindow();
                    await guide.ShowDialog(this);
                }
            }
            else if (VersionCompare.HasMajorBump(last, current))
            {
                _notificationManager?.Show(new Notification(
                    "업데이트되었습니다",
                    "성경 자막기가 v" + current + "로 업데이트되었습니다.",
                    NotificationType.Information));
            }
            onboardingHandled = true;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Onboarding flow failed");
        }

        // Gate on CanSafelyPersistAppSettings so a launch where AppSettings.json
        // is broken never overwrites the user's file with defaults.
        if (onboardingHandled
            && AppServices.CanSafelyPersistAppSettings
            && !string.Equals(AppServices.Settings.LastSeenVersion, current, StringComparison.Ordinal))
        {
            try
            {
                AppServices.Settings.LastSeenVersion = current;
                AppServices.Settings.Save();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to persist LastSeenVersion");
            }
        }
    }

    private void OnAutoCopyToClipboardChanged(object? sender, EventArgs e)
    {
        try
        {
            _isSyncingAutoCopy = true;
            AutoCopyToggle.IsChecked = AppServices.Settings.AutoCopyToClipboard;
        }
        finally
        {
            _isSyncingAutoCopy = false;
        }
    }

    /// <summary>
    /// User toggles the "자동 클립보드 복사" switch; the new value is saved to settings.
    /// The _isSyncingAutoCopy guard skips changes made while the toggle is being
    /// updated from settings.
    /// </summary>
    private void AutoCopyToggle_OnIsCheckedChanged(object? sender, RoutedEventArgs e)
    {
        if (_isSyncingAutoCopy) return;
        var checkedState = AutoCopyToggle.IsChecked ?? false;
        if (AppServices.Settings.AutoCopyToClipboard == checkedState) return;
        AppServices.Settings.AutoCopyToClipboard = checkedState;
        AppServices.Settings.Save();
    }

    /// <summary>
    /// Header button → opens the guide window.
    /// </summary>
    private void Guide_OnClick(object? sender, RoutedEventArgs e)
    {
        var window = new GuideWindow();
        window.ShowDialog(this);
    }

    private async void OnClipboardTextRequested(string text)
    {
        try
        {
            // Clipboard can be null when the platform doesn't provide one.
            var topLevel = TopLevel.GetTopLevel(this);
            var clipboard = topLevel?.Clipboard;
            if (clipboard is null) return;
            await clipboard.SetTextAsync(text);
            Log.Debug("Clipboard updated: {Length} chars", text.Length);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Clipboard write failed");
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        Log.Debug("OnClosed MainWindow");

        // Flush immediately: ViewModel cleanup cancels the debounce timer, so without
        // an explicit flush the most recent edits would be lost on exit.
        ViewModel.SaveDocuments(immediate: true);
        // Same for the profiles, so the next launch doesn't reload stale content.
        AppServices.Profiles.Save();

        var manager = AppServices.Commands;
        if (manager != null)
        {
            manager.OnHelp -= OnHelp;
            manager.OnTogglePrompt -= OnTogglePrompt;
            manager.OnPrevious -= OnPrevious;
            manager.OnNext -= OnNext;
            manager.OnFocusSearch -= OnFocusSearch;
            manager.OnSelectNone -= OnSelectNone;
            manager.OnPageUp -= OnPageUp;
            manager.OnPageDown -= OnPageDown;
            manager.OnTabBible -= OnTabBible;
            manager.OnTabHymn -= OnTabHymn;
            manager.OnTabNewSong -= OnTabNewSong;
            manager.OnTabGospelSong -= OnTabGospelSong;
            manager.OnTabMemo -= OnTabMemo;
            manager.OnTabNext -= OnTabNext;
            manager.OnTabPrev -= OnTabPrev;
            manager.OnNumberKey -= OnNumberKey;
            manager.OnProfilePrev -= OnProfilePrev;
            manager.OnProfileNext -= OnProfileNext;
            manager.OnProfileSwitch -= OnProfileSwitch;
        }

        ViewModel.ClipboardTextRequested -= OnClipboardTextRequested;
        AppServices.Settings.AutoCopyToClipboardChanged -= OnAutoCopyToClipboardChanged;
        AppServices.Settings.SavePersistFailed -= OnSettingsSavePersistFailed;
        AppServices.Auth.SessionPersistenceFailed -= OnAuthPersistenceFailed;

        ViewModel.Cleanup();

        if (_prompt != null)
        {
            _prompt.Close();
            _prompt = null;
        }
    }

    // Jump to the matching Prompt section
    private void OnTabBible(object? sender, CommandEventArgs e)
    {
        Log.Debug("OnTabBible");
        e.Handled = ExpandSection(PromptMode.Bible);
    }

    private void OnTabHymn(object? sender, CommandEventArgs e)
    {
        Log.Debug("OnTabHymn");
        e.Handled = ExpandSection(PromptMode.Hymn);
    }

    private void OnTabNewSong(object? sender, CommandEventArgs e)
    {
        Log.Debug("OnTabNewSong");
        e.Handled = ExpandSection(PromptMode.NewSong);
    }

    private void OnTabGospelSong(object? sender, CommandEventArgs e)
    {
        Log.Debug("OnTabGospelSong");
        e.Handled = ExpandSection(PromptMode.GospelSong);
    }

    private void OnTabMemo(object? sender, CommandEventArgs e)
    {
        Log.Debug("OnTabMemo");
        e.Handled = ExpandSection(PromptMode.Memo);
    }

    private bool ExpandSection(PromptMode mode)
    {
        return ViewModel.ExpandSection(mode);
    }

    // Cycles the prompt mode (forward / backward)
    private void OnTabNext(object? sender, CommandEventArgs e)
    {
        Log.Debug("OnTabNext");
        e.Handled = ExpandSection(AdjacentSectionMode(forward: true));
    }

    private void OnTabPrev(object? sender, CommandEventArgs e)
    {
        Log.Debug("OnTabPrev");
        e.Handled = ExpandSection(AdjacentSectionMode(forward: false));
    }

    private PromptMode AdjacentSectionMode(bool forward)
    {
        // Order follows the PromptSections collection; wraps at both ends.
        var sections = ViewModel.PromptSections;
        var current = ViewModel.ContentPanelVM.PromptMode;

        var index = -1;
        for (var i = 0; i < sections.Count; i++)
        {
            if (sections[i].Mode == current) { index = i; break; }
        }

        if (index < 0 || sections.Count == 0) return current;
        var len = sections.Count;
        var next = forward ? (index + 1) % len : (index - 1 + len) % len;

        return sections[next].Mode;
    }

    // Cycle the active worship profile
    private void OnProfilePrev(object? sender, CommandEventArgs e)
    {
        Log.Debug("OnProfilePrev");
        e.Handled = AppServices.Profiles.ActivatePrev();
    }

    private void OnProfileNext(object? sender, CommandEventArgs e)
    {
        Log.Debug("OnProfileNext");
        e.Handled = AppServices.Profiles.ActivateNext();
    }

    // Jump to a profile by index
    private void OnProfileSwitch(object? sender, ProfileSwitchEventArgs e)
    {
        Log.Debug("OnProfileSwitch: {Index}", e.Index);
        e.Handled = AppServices.Profiles.SetActiveByIndex(e.Index);
    }

    private void OnNumberKey(object? sender, NumberKeyEventArgs e)
    {
        Log.Debug("OnNumberKey: {Key}", e.Key);

        // Convert Key enum to index (D0=0, D1=1, ..., D9=9, OemTilde=0)
        int index = e.Key switch
        {
            >= Key.D0 and <= Key.D9 => e.Key - Key.D0,
            Key.OemTilde => 0,
            _ => -1
        };

        if (index < 0)
        {
            Log.Warning("OnNumberKey: Invalid key {Key}", e.Key);
            return;
        }

        e.Handled = ContentPanel.SelectVerseByNumber(index);
    }

    private void OnFocusSearch(object? sender, CommandEventArgs e)
    {
        // In Memo mode, leave the shortcut to the memo editor.
        if (ViewModel.ContentPanelVM.PromptMode == PromptMode.Memo)
        {
            e.Handled = false;
            return;
        }

        OpenSearchWindow();
        e.Handled = true;
    }

    /// <summary>
    /// Opens the Search popup (owned by the main window) for the current prompt mode.
    /// </summary>
    private void OpenSearchWindow()
    {
        var searchWindow = new SearchWindow
        {
            ParentBounds = this.Bounds,
            ParentPosition = this.Position
        };
        searchWindow.ViewModel = new SearchViewModel
        {
            PromptMode = ViewModel.ContentPanelVM.PromptMode,
            SourceBible = ViewModel.ContentPanelVM.Bible,
            SourceHymn = ViewModel.ContentPanelVM.HymnList,
            SourceNewSong = ViewModel.ContentPanelVM.NewSongList,
            SourceGospel = ViewModel.ContentPanelVM.GospelList
        };
        searchWindow.OnSelectBible += AddBibleDocumentFromSearch;
        searchWindow.OnSelectHymn += (FilteredSong hymn) => AddHymnDocumentFromSearch(hymn, PromptMode.Hymn);
        searchWindow.OnSelectNewSong += (FilteredSong newSong) => AddHymnDocumentFromSearch(newSong, PromptMode.NewSong);
        searchWindow.OnSelectGospel += AddGospelDocumentFromSearch;
        searchWindow.OnSelectNone += ViewModel.ClearActiveDocument;
        searchWindow.ShowOwned(this);
    }

    /// <summary>
    /// Bible search result → new verse document.
    /// </summary>
    private void AddBibleDocumentFromSearch(Bible bible)
    {
        var content = new BiblePromptDocumentContent(new[] { bible });
        ViewModel.AddOrActivateDocument(content);
    }

    /// <summary>
    /// Hymn / New-song search result → new song document. The displayed verse is
    /// the matched one, or the first verse when the match is lyric-level.
    /// </summary>
    private void AddHymnDocumentFromSearch(FilteredSong filteredSong, PromptMode mode)
    {
        var song = filteredSong.Song;
        var verses = ResolveMatchedVerses(filteredSong, song);
        if (verses.Count == 0) return;

        PromptDocumentContent content = mode switch
        {
            PromptMode.Hymn => new HymnSongDocumentContent(song, verses.ToList()),
            PromptMode.NewSong => new NewSongDocumentContent(song, verses.ToList(), 0),
            _ => throw new ArgumentOutOfRangeException(nameof(mode), mode, null)
        };
        ViewModel.AddOrActivateDocument(content);
    }

    /// <summary>
    /// Returns the matched verse for verse-level (<see cref="WordFilteredSong"/>)
    /// results, or the song's first verse for lyric-level matches.
    /// </summary>
    private static List<VerseRecord> ResolveMatchedVerses(FilteredSong filteredSong, Song song)
    {
        if (filteredSong is WordFilteredSong { MatchedVerseRecord: { } matched })
        {
            return new List<VerseRecord> { matched };
        }
        return song.GetFirstVerse().ToList();
    }

    /// <summary>
    /// Gospel search result → new gospel-song document. Same rule as
    /// <see cref="AddHymnDocumentFromSearch"/>.
    /// </summary>
    private void AddGospelDocumentFromSearch(FilteredGospelSong filteredSong)
    {
        var song = filteredSong.Song;
        var verses = ResolveMatchedGospelVerses(filteredSong, song);
        if (verses.Count == 0) return;

        var subIndex = filteredSong is WordFilteredGospelSong { MatchedSubIndex: var msi } ? msi : 0;
        var content = new GospelSongPromptDocumentContent(song, verses.ToList(), subIndex);
        ViewModel.AddOrActivateDocument(content);
    }

    private static List<GospelVerseRecord> ResolveMatchedGospelVerses(FilteredGospelSong filteredSong, GospelSong song)
    {
        if (filteredSong is WordFilteredGospelSong { MatchedVerseRecord: { } matched })
        {
            return new List<GospelVerseRecord> { matched };
        }
        return song.GetFirstVerse().ToList();
    }

    private async void GospelAddFromSection_OnClick(object? sender, RoutedEventArgs e)
    {
        await RegisterNewGospelAsync();
    }

    /// <summary>
    /// Opens GospelEditWindow in "new" mode with the next number and persists the
    /// result on OK. Exceptions are logged and swallowed.
    /// </summary>
    private async Task RegisterNewGospelAsync()
    {
        try
        {
            var editVm = GospelEditViewModel.ForNew(GospelLocalDb.NextNumber());
            var window = new GospelEditWindow { DataContext = editVm };
            var ok = await window.ShowDialog<bool>(this);
            if (!ok) return;

            if (!ViewModel.RegisterOrUpdateGospel(editVm.ToGospelSong()))
                NotifyGospelSaveFailed();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "RegisterNewGospelAsync failed");
        }
    }

    /// <summary>
    /// Opens GospelEditWindow in "edit" mode against the currently selected gospel.
    /// Reads the live ContentPanelVM.SelectedGospel so the menu's bound command
    /// (no parameter) gets the user's actual selection. Exceptions are logged and
    /// swallowed, as in <see cref="RegisterNewGospelAsync"/>.
    /// </summary>
    private async Task EditSelectedGospelAsync()
    {
        try
        {
            var current = ViewModel.ContentPanelVM.SelectedGospel;
            if (current == null) return;

            // Block editing while a submit request for this gospel is in flight.
            if (ViewModel.IsGospelSubmitInFlight(current.Uuid))
            {
                NotifyGospelSubmitInFlight();
                return;
            }

            var editVm = GospelEditViewModel.ForEdit(current);
            var window = new GospelEditWindow { DataContext = editVm };
            var ok = await window.ShowDialog<bool>(this);
            if (!ok) return;

            if (!ViewModel.RegisterOrUpdateGospel(editVm.ToGospelSong()))
                NotifyGospelSaveFailed();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "EditSelectedGospelAsync failed");
        }
    }

    /// <summary>
    /// Shows a yes/no confirm dialog before deleting the currently selected gospel.
    /// Reads the live ContentPanelVM.SelectedGospel for the same reason as
    /// EditSelectedGospelAsync.
    /// </summary>
    private async Task DeleteSelectedGospelAsync()
    {
        try
        {
            var current = ViewModel.ContentPanelVM.SelectedGospel;
            if (current == null) return;

            // Refuse to delete a row a submit request is still pending for.
            if (ViewModel.IsGospelSubmitInFlight(current.Uuid))
            {
                NotifyGospelSubmitInFlight();
                return;
            }

            // A merged row goes through the local-copy deletion flow instead.
            if (ViewModel.ContentPanelVM.IsSelectedGospelMerged)
            {
                await ConfirmDeleteMergedGospelAsync(current.Uuid, current.Title);
                return;
            }

            var confirmed = await ConfirmDialog.ShowAsync(this,
                "복음성가 삭제",
                $"'{current.Title}' 복음성가를 삭제합니다. 되돌릴 수 없습니다. 계속할까요?");
            if (!confirmed) return;

            if (!ViewModel.DeleteGospel(current.Uuid))
                NotifyGospelDeleteFailed();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "DeleteSelectedGospelAsync failed");
        }
    }
}
