/*
 * The main window's state: five prompt sections, one per mode, each holding documents; the
 * ActiveDocument setter keeps a single document flagged active and hands it to the prompt window.
 * Selection changes in the content panel reach the selected document of the matching section
 * through OnContentChanged, and every document change schedules a delayed save of all documents to
 * the settings file, which RestoreDocuments reads back during construction. Expanding a section
 * collapses the others and switches the content panel's mode, while a mode change made on the
 * panel expands the matching section. An update check starts with the window, and the download
 * progress and result drive the update and restart banner properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using EvriTro.Models;
using EvriTro.Services;
using EvriTro.Settings;
using ReactiveUI;
using Serilog;

namespace EvriTro.ViewModels;

/// <summary>
/// View model of the main window: the prompt sections and their documents, the active document
/// shown on the prompt window, the database update banners and the signed-in user.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase, IPromptDocumentCoordinator
{
    /// <summary>
    /// The wait used by SaveDocuments(immediate: false); each call cancels the previous pending
    /// write, so calls less than a second apart end in one write of the last snapshot.
    /// </summary>
    private static readonly TimeSpan SaveDelay = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Only the ActiveDocument setter should change this, since it also moves the IsActive flag and
    /// the prompt window's document.
    /// </summary>
    private PromptDocumentListItemViewModel? _activeDocument;
    /// <summary>
    /// Token of the pending delayed save; replaced by each delayed SaveDocuments, and cancelled by
    /// the next save of either kind and by Cleanup.
    /// </summary>
    private CancellationTokenSource? _saveCts;
    private readonly DatabaseUpdater _updater = new();
    private UpdateCheckData? _latestUpdate;
    private bool _isUpdateAvailable;
    private bool _isDownloadingUpdate;
    private string? _downloadingItemName;
    private double _downloadProgress;
    private bool _isDownloadProgressIndeterminate;
    private bool _isRestartRequired;
    private string? _statusText;

    public MainWindowViewModel()
    {
        // The content panel must exist before RestoreDocuments, which looks the saved documents up
        // in its Bible, hymn, new song and gospel lists.
        ContentPanelVM = new ContentPanelViewModel();
        PromptSections = new ObservableCollection<PromptSectionViewModel>
        {
            new(PromptMode.Bible, "성경", this),
            new(PromptMode.Hymn, "찬송가", this),
            new(PromptMode.NewSong, "새노래", this),
            new(PromptMode.GospelSong, "복음성가", this),
            new(PromptMode.Memo, "메모", this),
        };
        // Each section's Expanded event goes to OnSectionExpanded, which keeps at most one section
        // open and sets the panel mode.
        foreach (var section in PromptSections)
            section.Expanded += OnSectionExpanded;
        // Only the memo section is watched, because the memo editor follows that section's
        // selection.
        SectionOf(PromptMode.Memo).PropertyChanged += OnMemoSectionPropertyChanged;
        // Set after the handlers are attached, so the Bible section opens through the same path as
        // a user's expansion.
        PromptSections[0].IsExpanded = true;

        // Restored documents are added without selecting or activating them and before
        // ContentChanged is subscribed, so restoring schedules no save.
        RestoreDocuments();

        ContentPanelVM.ContentChanged += OnContentChanged;
        ContentPanelVM.PropertyChanged += OnContentPanelPropertyChanged;
        AppServices.Auth.StateChanged += OnAuthStateChanged;
        AppServices.Profiles.ActiveChanged += OnProfileActiveChanged;
        // A rename of the active profile changes the subtitle too.
        AppServices.Profiles.ProfilesChanged += OnProfileActiveChanged;

        // Leftovers of an interrupted update are settled before the server is asked.
        DatabaseUpdater.MigrateLegacyPendingUpdates();
        DatabaseUpdater.CleanupStagingFiles();
        // The task is discarded; the constructor does not wait for the server.
        _ = CheckForUpdateAsync();
    }

    public ContentPanelViewModel ContentPanelVM { get; }
    public PromptViewModel PromptWindowViewModel { get; } = new();
    public ObservableCollection<PromptSectionViewModel> PromptSections { get; }

    /// <summary>Bible text to put on the clipboard while auto copy is on.</summary>
    public event Action<string>? ClipboardTextRequested;

    // === Title bar and toolbar ===

    public string TitleText => "성경 자막기";
    /// <summary>
    /// Null when no profile is active; ProfilesChanged also raises it so a rename shows at once.
    /// </summary>
    public string? SubtitleText => AppServices.Profiles.Active?.Name;

    public string? StatusText
    {
        get => _statusText;
        private set => this.RaiseAndSetIfChanged(ref _statusText, value);
    }

    /// <summary>
    /// Memo mode has no search, as the tooltip below also says.
    /// </summary>
    public bool IsSearchEnabled => ContentPanelVM.PromptMode != PromptMode.Memo;
    public string SearchToolTip => $"검색 ({Shortcuts.Search} 또는 Shift 두 번, 메모 제외)";
    public string GuideToolTip => $"가이드 ({Shortcuts.Guide})";
    public string PromptToggleToolTip => $"프롬프트 창 토글 ({Shortcuts.TogglePrompt})";

    public bool IsLoggedIn => AppServices.Auth.IsSignedIn;
    public string? UserDisplayName => AppServices.Auth.CurrentDisplayName;
    public string LoginButtonText => "로그인";

    /// <summary>
    /// Posting to the UI dispatcher runs the notifications and the gospel outcome refresh, which
    /// must run on the UI thread, there whichever thread raised the event.
    /// </summary>
    private void OnAuthStateChanged(object? sender, EventArgs e) => Dispatcher.UIThread.Post(() =>
    {
        this.RaisePropertyChanged(nameof(IsLoggedIn));
        this.RaisePropertyChanged(nameof(UserDisplayName));
        // Any auth state change that leaves the user signed in also settles the outcomes of open
        // gospel registration requests.
        if (AppServices.Auth.IsSignedIn)
            _ = RefreshGospelRequestOutcomesAsync();
    });

    private void OnProfileActiveChanged(object? sender, EventArgs e) =>
        this.RaisePropertyChanged(nameof(SubtitleText));

    private void OnContentPanelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only a change of the panel's mode matters here; it refreshes the search button and
        // expands the matching section, which collapses the rest.
        if (e.PropertyName != nameof(ContentPanelViewModel.PromptMode)) return;
        this.RaisePropertyChanged(nameof(IsSearchEnabled));
        var section = PromptSections.FirstOrDefault(s => s.Mode == ContentPanelVM.PromptMode);
        if (section != null) section.IsExpanded = true;
    }

    // === Sections ===

    /// <summary>Expands the section of <paramref name="mode"/>, shows its tab and selects a document.</summary>
    public bool ExpandSection(PromptMode mode)
    {
        var section = PromptSections.FirstOrDefault(s => s.Mode == mode);
        if (section is null) return false;
        section.IsExpanded = true;
        // An existing selection is kept; otherwise the section's active document is taken, else
        // its last one, and an empty section stays unselected.
        section.SelectedItem ??= section.Items.FirstOrDefault(i => i.IsActive) ?? section.Items.LastOrDefault();
        return true;
    }

    /// <summary>
    /// The memo editor edits the memo section's selected document; with none (deleted, cleared or
    /// not chosen yet) it is emptied and closed until + 새 메모 or a memo is selected.
    /// </summary>
    private void OnMemoSectionPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(PromptSectionViewModel.SelectedItem)) return;
        // With no memo selected, the editor closes and its text is emptied, so a deleted memo's
        // text doesn't linger in the editor.
        ContentPanelVM.IsMemoOpen = SectionOf(PromptMode.Memo).SelectedItem != null;
        if (!ContentPanelVM.IsMemoOpen) ContentPanelVM.Memo = string.Empty;
    }

    private void OnSectionExpanded(PromptSectionViewModel expanded)
    {
        foreach (var section in PromptSections)
        {
            // Invariant: only the section that just expanded stays open.
            if (section != expanded) section.IsExpanded = false;
        }
        ContentPanelVM.PromptMode = expanded.Mode;
    }

    private PromptSectionViewModel SectionOf(PromptMode mode) => PromptSections.First(s => s.Mode == mode);

    // === Documents ===

    public PromptDocumentListItemViewModel? ActiveDocument
    {
        get => _activeDocument;
        private set
        {
            // The old document is unflagged before the new one is stored, so two documents are
            // never both active; setting the same document again clears and then sets its flag.
            if (_activeDocument != null) _activeDocument.IsActive = false;
            this.RaiseAndSetIfChanged(ref _activeDocument, value);
            if (value != null) value.IsActive = true;
            // The prompt window follows even when the value is null, which leaves it with no
            // document.
            PromptWindowViewModel.ActiveDocument = value;
        }
    }

    /// <summary>
    /// A search result becomes a document at the bottom of its section; the same result again
    /// re-activates the document that already has it. Bible verses go to the clipboard while auto
    /// copy is on, as when stepping.
    /// </summary>
    public void AddOrActivateDocument(PromptDocumentContent content)
    {
        // Copying happens first, whether or not a matching document already exists.
        CopyIfAutoCopy(content);
        var section = SectionOf(content.Mode);
        // Documents whose content gives the same key are one document; when the factory gives no
        // key the content always becomes a new document.
        var key = PromptDocumentKeyFactory.FromContent(content);
        var document = key is null ? null : section.Items.FirstOrDefault(i => Equals(i.Key, key));
        if (document is null)
        {
            document = new PromptDocumentListItemViewModel(content, this);
            section.Items.Add(document);
        }
        else
        {
            // Reuse keeps the document's place in its section and replaces only its content.
            document.Content = content;
        }
        ActivateDocument(document);
    }

    public void CreateDocument(PromptMode mode)
    {
        if (mode == PromptMode.Memo)
        {
            // A memo starts empty and does not depend on the content panel.
            AddOrActivateDocument(new MemoPromptDocumentContent(string.Empty));
            return;
        }
        // Other modes are created from what the content panel shows.
        ContentPanelVM.PromptMode = mode;
        // When the panel has no usable selection for the mode, nothing is created.
        if (CurrentContent(mode) is { } content)
            AddOrActivateDocument(content);
    }

    /// <summary>
    /// Null unless the mode's selection is complete, e.g. a hymn chosen with no verses gives null;
    /// memo always gives null here.
    /// </summary>
    private PromptDocumentContent? CurrentContent(PromptMode mode)
    {
        var vm = ContentPanelVM;
        return mode switch
        {
            PromptMode.Bible when vm.SelectedBible.Count > 0 => new BiblePromptDocumentContent(vm.SelectedBible.ToList()),
            PromptMode.Hymn when vm.SelectedHymn != null && vm.SelectedHymnVerses.Count > 0 =>
                new HymnSongDocumentContent(vm.SelectedHymn, vm.SelectedHymnVerses.ToList()),
            PromptMode.NewSong when vm.SelectedNewSong != null && vm.SelectedNewSongVerses.Count > 0 =>
                new NewSongDocumentContent(vm.SelectedNewSong, vm.SelectedNewSongVerses.ToList(), vm.CurrentNewSongSubIndex),
            PromptMode.GospelSong when vm.SelectedGospel != null && vm.SelectedGospelVerses.Count > 0 =>
                new GospelSongPromptDocumentContent(vm.SelectedGospel, vm.SelectedGospelVerses.ToList(), vm.CurrentGospelSubIndex),
            _ => null,
        };
    }

    /// <summary>Shows the document in the content panel, so the keys step through it.</summary>
    public void SelectDocument(PromptMode mode, PromptDocumentListItemViewModel document)
    {
        var section = SectionOf(mode);
        section.SelectedItem = document;
        section.IsExpanded = true;
        // The panel shows this content, and later stepping there comes back through
        // OnContentChanged into this same selected document.
        ContentPanelVM.ShowDocument(document.Content);
    }

    public void ActivateDocument(PromptDocumentListItemViewModel document)
    {
        ActiveDocument = document;
        SelectDocument(document.Mode, document);
        // Order: the active flag and prompt window change first, then selection and panel, then a
        // delayed save.
        SaveDocuments(immediate: false);
    }

    public void DeleteDocument(PromptDocumentListItemViewModel document)
    {
        var section = SectionOf(document.Mode);
        // The selection is cleared before removal, so for a memo the editor closes instead of
        // keeping a deleted document's text.
        if (section.SelectedItem == document) section.SelectedItem = null;
        section.Items.Remove(document);
        // Deleting the active document leaves the prompt window with no document.
        if (ActiveDocument == document) ActiveDocument = null;
        SaveDocuments(immediate: false);
    }

    public void ClearActiveDocument() => ActiveDocument = null;

    public void ClearAllDocuments()
    {
        // No save is scheduled here; the settings file changes only at the next SaveDocuments
        // call.
        ActiveDocument = null;
        foreach (var section in PromptSections)
        {
            section.SelectedItem = null;
            section.Items.Clear();
        }
    }

    /// <summary>
    /// The selection of the content panel changes the document it shows, the section's selected
    /// one (not another document of the mode that happens to be active); when that is the active
    /// document the prompt window follows. Bible verses also go to the clipboard while auto copy is on.
    /// </summary>
    private void OnContentChanged(PromptDocumentContent content)
    {
        // Copying happens even when the section has no selected document.
        CopyIfAutoCopy(content);

        // With no selected document in the content's section the change is stored nowhere; the
        // active document of another section is never touched.
        if (SectionOf(content.Mode).SelectedItem is { } shown)
        {
            shown.Content = content;
            SaveDocuments(immediate: false);
        }
    }

    private void CopyIfAutoCopy(PromptDocumentContent content)
    {
        if (content is BiblePromptDocumentContent bible && AppServices.Settings.AutoCopyToClipboard)
            ClipboardTextRequested?.Invoke(bible.BuildDescription());
    }

    // === Persistence ===

    /// <summary>
    /// Writes the documents settings file; without <paramref name="immediate"/> the write waits for
    /// a quiet second, so a run of key presses is saved once.
    /// </summary>
    public void SaveDocuments(bool immediate)
    {
        // The snapshot is taken now, so edits made during the delay don't reach this write;
        // documents are ordered by section, then by position in it.
        var snapshot = new DocumentsSettings
        {
            Documents = PromptSections.SelectMany(s => s.Items).Select(ToItem).ToList()
        };
        // Cancelling before an immediate write too keeps an older delayed snapshot from
        // overwriting the newer one a moment later.
        _saveCts?.Cancel();
        if (immediate)
        {
            Write(snapshot);
            return;
        }

        // With OnlyOnRanToCompletion and the token, a cancelled delay skips the write; the write
        // runs on a thread pool thread.
        var cts = _saveCts = new CancellationTokenSource();
        _ = Task.Delay(SaveDelay, cts.Token).ContinueWith(
            _ => Write(snapshot), cts.Token, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.Default);
    }

    /// <summary>
    /// A failed write is only logged; the documents stay in memory and the next save writes a fresh
    /// snapshot.
    /// </summary>
    private static void Write(DocumentsSettings settings)
    {
        try
        {
            Utility.SaveDocumentsSettings(settings);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to save documents");
        }
    }

    private static PromptDocumentItem ToItem(PromptDocumentListItemViewModel document)
    {
        // Only the field matching the content's type is filled; the others stay null, and FromItem
        // reads the one matching Mode.
        var item = new PromptDocumentItem { Mode = document.Mode };
        switch (document.Content)
        {
            case BiblePromptDocumentContent b:
                item.Bible = new BibleDocument { Verses = b.Verses.Select(v => new BibleVerseKey(v.Book, v.Chapter, v.Verse)).ToList() };
                break;
            case HymnSongDocumentContent h:
                // Hymn verses are kept as positions in Song.Verses, e.g. verses 1 and 3 of a
                // four-verse hymn become [0, 2]; a verse not found gives -1, which PickVerses
                // drops.
                item.Hymn = new HymnDocument { Number = h.Song.Number, Verses = h.Verses.Select(v => h.Song.Verses.IndexOf(v)).ToList() };
                break;
            case NewSongDocumentContent n:
                item.NewSong = new HymnDocument
                {
                    Number = n.Song.Number,
                    Verses = n.Verses.Select(v => n.Song.Verses.IndexOf(v)).ToList(),
                    SubIndex = n.CurrentSubIndex
                };
                break;
            case GospelSongPromptDocumentContent g:
                // Gospel songs are kept by uuid plus IsServer, because FromItem matches both,
                // telling a local song from a server song with the same uuid.
                item.GospelSong = new GospelSongDocument
                {
                    Uuid = g.Song.Uuid,
                    Verses = g.Verses.Select(v => v.Verse).ToList(),
                    SubIndex = g.CurrentSubIndex,
                    IsServer = g.Song.Source == GospelSource.Server
                };
                break;
            case MemoPromptDocumentContent m:
                item.Memo = new MemoDocument { Memo = m.Text };
                break;
        }
        return item;
    }

    /// <summary>Rebuilds the saved documents from their keys; one whose data is gone is dropped.</summary>
    private void RestoreDocuments()
    {
        DocumentsSettings? settings;
        try
        {
            // An unreadable file means the app starts with no documents instead of failing.
            settings = Utility.GetDocumentsSettings();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to read documents");
            return;
        }

        // A missing file or list restores nothing.
        foreach (var item in settings?.Documents ?? new List<PromptDocumentItem>())
        {
            var content = FromItem(item);
            if (content is null)
            {
                Log.Information("Dropped a saved {Mode} document whose data is missing", item.Mode);
                continue;
            }
            // Restored documents go to the end of their section in saved order and none is
            // activated.
            SectionOf(content.Mode).Items.Add(new PromptDocumentListItemViewModel(content, this));
        }
    }

    private PromptDocumentContent? FromItem(PromptDocumentItem item)
    {
        var vm = ContentPanelVM;
        switch (item.Mode)
        {
            case PromptMode.Bible when item.Bible is { } b:
                // Verses no longer in the Bible list are skipped; the document is dropped only
                // when none remain.
                var verses = b.Verses
                    .Select(k => vm.Bible.FirstOrDefault(x => x.Book == k.Book && x.Chapter == k.Chapter && x.Verse == k.Verse))
                    .OfType<Bible>().ToList();
                return verses.Count > 0 ? new BiblePromptDocumentContent(verses) : null;
            // Hymns and new songs are found by number; when the song is gone the document is
            // dropped.
            case PromptMode.Hymn when item.Hymn is { } h && vm.HymnList.FirstOrDefault(s => s.Number == h.Number) is { } hymn:
                return new HymnSongDocumentContent(hymn, PickVerses(hymn, h.Verses));
            case PromptMode.NewSong when item.NewSong is { } n && vm.NewSongList.FirstOrDefault(s => s.Number == n.Number) is { } song:
                return new NewSongDocumentContent(song, PickVerses(song, n.Verses), n.SubIndex);
            case PromptMode.GospelSong when item.GospelSong is { } g && vm.GospelList.FirstOrDefault(s => s.Uuid == g.Uuid && (s.Source == GospelSource.Server) == g.IsServer) is { } gospel:
                var gospelVerses = gospel.Verses.Where(v => g.Verses.Contains(v.Verse)).ToList();
                // When none of the saved verses remain the first verse is used; the sub-index is
                // kept as saved, and an out-of-range one makes CurrentSubVerse null.
                return new GospelSongPromptDocumentContent(gospel, gospelVerses.Count > 0 ? gospelVerses : gospel.GetFirstVerse().ToList(), g.SubIndex);
            case PromptMode.Memo when item.Memo is { } m:
                return new MemoPromptDocumentContent(m.Memo);
            default:
                return null;
        }
    }

    private static List<VerseRecord> PickVerses(Song song, List<int> indexes)
    {
        // Out-of-range positions are skipped, e.g. [0, 5, -1] on a three-verse song gives verse 0
        // only, and [7] falls back to the first verse.
        var verses = indexes.Where(i => i >= 0 && i < song.Verses.Count).Select(i => song.Verses[i]).ToList();
        return verses.Count > 0 ? verses : song.GetFirstVerse().ToList();
    }

    // === Database update ===

    public UpdateCheckData? LatestUpdate
    {
        get => _latestUpdate;
        private set => this.RaiseAndSetIfChanged(ref _latestUpdate, value);
    }

    public bool IsUpdateAvailable
    {
        get => _isUpdateAvailable;
        private set => this.RaiseAndSetIfChanged(ref _isUpdateAvailable, value);
    }

    public bool IsDownloadingUpdate
    {
        get => _isDownloadingUpdate;
        private set => this.RaiseAndSetIfChanged(ref _isDownloadingUpdate, value);
    }

    public string? DownloadingItemName
    {
        get => _downloadingItemName;
        private set => this.RaiseAndSetIfChanged(ref _downloadingItemName, value);
    }

    /// <summary>Percent (0–100) of the file being downloaded.</summary>
    public double DownloadProgress
    {
        get => _downloadProgress;
        private set => this.RaiseAndSetIfChanged(ref _downloadProgress, value);
    }

    public bool IsDownloadProgressIndeterminate
    {
        get => _isDownloadProgressIndeterminate;
        private set => this.RaiseAndSetIfChanged(ref _isDownloadProgressIndeterminate, value);
    }

    public bool IsRestartRequired
    {
        get => _isRestartRequired;
        private set => this.RaiseAndSetIfChanged(ref _isRestartRequired, value);
    }

    private async Task CheckForUpdateAsync()
    {
        // The check runs on a thread pool thread; the properties below are set after the await
        // returns to the calling context.
        var update = await Task.Run(() => _updater.CheckAsync());
        // The check's outcome reaches the content panel even when there is no update.
        ContentPanelVM.ApplyUpdateCheckOutcome(_updater.LastOutcome);
        if (update is null) return;
        LatestUpdate = update;
        IsUpdateAvailable = true;
    }

    public async Task PerformUpdateAsync()
    {
        // Nothing happens without a known update or while a download is already running.
        if (LatestUpdate is not { } update || IsDownloadingUpdate) return;

        IsDownloadingUpdate = true;
        IsDownloadProgressIndeterminate = true;
        StatusText = null;
        // Progress reports set the item name and bar; a null percent shows an indeterminate bar
        // with the value 0.
        var progress = new Progress<FileDownloadProgress>(p =>
        {
            DownloadingItemName = p.FileLabel;
            IsDownloadProgressIndeterminate = p.Progress.Percent is null;
            DownloadProgress = p.Progress.Percent ?? 0;
        });
        try
        {
            var result = await _updater.PerformUpdateAsync(update, progress);
            if (result.Success)
            {
                // Success swaps the update banner for the restart banner; failure keeps the update
                // banner, so the update can be tried again.
                IsUpdateAvailable = false;
                IsRestartRequired = true;
            }
            else
            {
                StatusText = "업데이트 실패: " + result.Message;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Database update failed");
            StatusText = "업데이트 실패: " + ex.Message;
        }
        finally
        {
            // Always cleared, so a failed or thrown update can be started again.
            IsDownloadingUpdate = false;
        }
    }

    public void DismissUpdateBanner() => IsUpdateAvailable = false;

    public void DismissRestartBanner() => IsRestartRequired = false;

    public void Cleanup()
    {
        // A pending delayed save is cancelled, so changes from the last second are written only if
        // SaveDocuments(immediate: true) is called.
        _saveCts?.Cancel();
        ContentPanelVM.ContentChanged -= OnContentChanged;
        ContentPanelVM.PropertyChanged -= OnContentPanelPropertyChanged;
        AppServices.Auth.StateChanged -= OnAuthStateChanged;
        AppServices.Profiles.ActiveChanged -= OnProfileActiveChanged;
        AppServices.Profiles.ProfilesChanged -= OnProfileActiveChanged;
        _updater.Dispose();
    }
}
