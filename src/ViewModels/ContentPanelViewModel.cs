/*
 * Holds the content panel's loaded Bible verses and song lists, and turns each selection into a
 * PromptDocumentContent for the tab on screen. The constructor fills the lists once from the res/
 * databases, with gospel songs loaded through LoadGospelSongs in the Gospel part of this class.
 * Each song setter then resets its verse selection, and each verse or sub-verse change builds a
 * content object and passes it to RaiseContentChanged. That method drops content of other modes
 * and anything raised while _isShowingDocument is set. ShowDocument and
 * SelectGospelKeepingDocuments set that flag, so displaying a saved document never writes back
 * into it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using EvriTro.Models;
using EvriTro.Services;
using ReactiveUI;
using Serilog;

namespace EvriTro.ViewModels;

/// <summary>
/// State of the content panel: the loaded Bible and songs, the selected song and verses of each
/// mode, and the memo. Every selection change is turned into the content of the current mode and
/// raised through <see cref="ContentChanged"/>.
/// </summary>
public partial class ContentPanelViewModel : ViewModelBase
{
    private int _selectedTabIndex;
    private IReadOnlyList<Bible> _selectedBible = Array.Empty<Bible>();
    private Song? _selectedHymn;
    private Song? _selectedNewSong;
    private GospelSong? _selectedGospel;
    private IReadOnlyList<VerseRecord> _selectedHymnVerses = Array.Empty<VerseRecord>();
    private IReadOnlyList<VerseRecord> _selectedNewSongVerses = Array.Empty<VerseRecord>();
    private IReadOnlyList<GospelVerseRecord> _selectedGospelVerses = Array.Empty<GospelVerseRecord>();
    /// <summary>
    /// Index of the sub-verse within the first selected verse; each new verse selection resets it
    /// to 0.
    /// </summary>
    private int _currentNewSongSubIndex;
    private int _currentGospelSubIndex;
    private string _memo = string.Empty;

    public ContentPanelViewModel()
    {
        // Hymns and new songs are sorted by Number, so the lists show in numeric order whatever
        // order the loaders' dictionaries give.
        Bible = new ObservableCollection<Bible>(Load(ResourcePaths.BibleDb, BibleExtension.LoadBible));
        HymnList = new ObservableCollection<Song>(
            Load(ResourcePaths.HymnDb, () => SongExtension.LoadHymns().Values.OrderBy(s => s.Number).ToList()));
        NewSongList = new ObservableCollection<Song>(
            Load(ResourcePaths.NewsongDb, () => SongExtension.LoadNewSongs().Values.OrderBy(s => s.Number).ToList()));
        // GospelList is created by its initializer before this body runs, so LoadGospelSongs can
        // add to it. It also records whether gospel.db was read, which the gospel badges depend
        // on.
        LoadGospelSongs();
    }

    /// <summary>
    /// A missing or unreadable database leaves its list empty; the program keeps running.
    /// </summary>
    private static List<T> Load<T>(string path, Func<List<T>> loader)
    {
        // Checked first so a missing file is logged as information rather than as a load error.
        if (!File.Exists(path))
        {
            Log.Information("Database {Path} is missing", path);
            return new List<T>();
        }
        try
        {
            return loader();
        }
        catch (Exception ex)
        {
            // Any exception from the loader is caught, so one broken database cannot stop the
            // panel from being built; its list just stays empty.
            Log.Error(ex, "Failed to load {Path}", path);
            return new List<T>();
        }
    }

    /// <summary>Raised with the content of the current mode after its selection changed.</summary>
    public event Action<PromptDocumentContent>? ContentChanged;

    public ObservableCollection<Bible> Bible { get; }
    public ObservableCollection<Song> HymnList { get; }
    public ObservableCollection<Song> NewSongList { get; }
    /// <summary>
    /// Filled by LoadGospelSongs with server songs first, then local ones; a local song and its
    /// server twin can share a uuid.
    /// </summary>
    public ObservableCollection<GospelSong> GospelList { get; } = new();

    /// <summary>The tabs follow the order of <see cref="ViewModels.PromptMode"/>.</summary>
    public int SelectedTabIndex
    {
        get => _selectedTabIndex;
        set
        {
            // Negative indexes are ignored, and the equality check keeps PromptMode from being
            // raised for no change. No upper bound is checked, so PromptMode can hold a value
            // outside the enum.
            if (value < 0 || _selectedTabIndex == value) return;
            this.RaiseAndSetIfChanged(ref _selectedTabIndex, value);
            this.RaisePropertyChanged(nameof(PromptMode));
        }
    }

    public PromptMode PromptMode
    {
        // A plain cast: tab 0 is the first PromptMode member, tab 1 the second, and so on.
        get => (PromptMode)SelectedTabIndex;
        set => SelectedTabIndex = (int)value;
    }

    public IReadOnlyList<Bible> SelectedBible
    {
        get => _selectedBible;
        set
        {
            // Null becomes an empty list. Content is raised after every set, even of the same
            // list, but only when at least one verse is selected, so clearing the selection leaves
            // the document as it was.
            this.RaiseAndSetIfChanged(ref _selectedBible, value ?? Array.Empty<Bible>());
            if (_selectedBible.Count > 0)
                RaiseContentChanged(new BiblePromptDocumentContent(_selectedBible.ToList()));
        }
    }

    // === Hymn ===

    public Song? SelectedHymn
    {
        get => _selectedHymn;
        set
        {
            // Reselecting the same song returns before the verse selection is reset, so the chosen
            // verses are kept.
            if (_selectedHymn == value) return;
            this.RaiseAndSetIfChanged(ref _selectedHymn, value);
            this.RaisePropertyChanged(nameof(HymnVerses));
            this.RaisePropertyChanged(nameof(HymnNumber));
            this.RaisePropertyChanged(nameof(HymnTitle));
            // A new song starts on the verses GetFirstVerse gives. A null song gives an empty
            // selection, which raises no content.
            SelectedHymnVerses = value?.GetFirstVerse().ToList() ?? new List<VerseRecord>();
        }
    }

    /// <summary>
    /// Gives a new empty list when no hymn is selected, never null.
    /// </summary>
    public List<VerseRecord> HymnVerses => _selectedHymn?.Verses ?? new List<VerseRecord>();
    public int? HymnNumber => _selectedHymn?.Number;
    public string? HymnTitle => _selectedHymn?.Title;

    public IReadOnlyList<VerseRecord> SelectedHymnVerses
    {
        get => _selectedHymnVerses;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedHymnVerses, value ?? Array.Empty<VerseRecord>());
            // Both a song and at least one verse are needed. The verses are copied with ToList, so
            // later changes to the selection do not reach the raised content.
            if (_selectedHymn != null && _selectedHymnVerses.Count > 0)
                RaiseContentChanged(new HymnSongDocumentContent(_selectedHymn, _selectedHymnVerses.ToList()));
        }
    }

    // === New song ===

    public Song? SelectedNewSong
    {
        get => _selectedNewSong;
        set
        {
            if (_selectedNewSong == value) return;
            this.RaiseAndSetIfChanged(ref _selectedNewSong, value);
            this.RaisePropertyChanged(nameof(NewSongVerses));
            this.RaisePropertyChanged(nameof(NewSongNumber));
            this.RaisePropertyChanged(nameof(NewSongTitle));
            SelectedNewSongVerses = value?.GetFirstVerse().ToList() ?? new List<VerseRecord>();
        }
    }

    public List<VerseRecord> NewSongVerses => _selectedNewSong?.Verses ?? new List<VerseRecord>();
    public int? NewSongNumber => _selectedNewSong?.Number;
    public string? NewSongTitle => _selectedNewSong?.Title;

    /// <summary>A new verse selection starts at its first sub-verse.</summary>
    public IReadOnlyList<VerseRecord> SelectedNewSongVerses
    {
        get => _selectedNewSongVerses;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedNewSongVerses, value ?? Array.Empty<VerseRecord>());
            // Reset before raising, so the content always starts on the first sub-verse of the new
            // selection.
            _currentNewSongSubIndex = 0;
            RaiseNewSongSubVerseChanged();
        }
    }

    public int CurrentNewSongSubIndex
    {
        get => _currentNewSongSubIndex;
        set
        {
            // There is no range check and no equality check, so every set raises content again;
            // the Has* flags tell the view where the bounds are.
            _currentNewSongSubIndex = value;
            RaiseNewSongSubVerseChanged();
        }
    }

    /// <summary>
    /// Counts only the sub-verses of the first selected verse.
    /// </summary>
    private int NewSongSubVerseCount =>
        _selectedNewSong is null || _selectedNewSongVerses.Count == 0
            ? 0
            : _selectedNewSong.GetSubVersesFor(_selectedNewSongVerses[0].Verse).Count;

    public bool HasPrevNewSongSubVerse => _currentNewSongSubIndex > 0;
    /// <summary>
    /// With 3 sub-verses, indexes 0 and 1 have a next one and 2 does not. With no song or no verses
    /// the count is 0, the test becomes index &lt; -1, and it is false.
    /// </summary>
    public bool HasNextNewSongSubVerse => _currentNewSongSubIndex < NewSongSubVerseCount - 1;

    private void RaiseNewSongSubVerseChanged()
    {
        this.RaisePropertyChanged(nameof(CurrentNewSongSubIndex));
        this.RaisePropertyChanged(nameof(HasPrevNewSongSubVerse));
        this.RaisePropertyChanged(nameof(HasNextNewSongSubVerse));
        // The content carries the sub-index, so moving between sub-verses rewrites the document
        // even when the verses stay the same.
        if (_selectedNewSong != null && _selectedNewSongVerses.Count > 0)
            RaiseContentChanged(new NewSongDocumentContent(_selectedNewSong, _selectedNewSongVerses.ToList(), _currentNewSongSubIndex));
    }

    // === Gospel song ===

    public GospelSong? SelectedGospel
    {
        get => _selectedGospel;
        set
        {
            if (_selectedGospel == value) return;
            this.RaiseAndSetIfChanged(ref _selectedGospel, value);
            this.RaisePropertyChanged(nameof(GospelVerses));
            this.RaisePropertyChanged(nameof(GospelNumber));
            this.RaisePropertyChanged(nameof(GospelTitle));
            this.RaisePropertyChanged(nameof(GospelSubtitle));
            // Called after the field is set, because the badges read SelectedGospel. ReplaceGospel
            // sets null first to get past the same-instance return above.
            RefreshGospelBadges();
            SelectedGospelVerses = value?.GetFirstVerse().ToList() ?? new List<GospelVerseRecord>();
        }
    }

    public List<GospelVerseRecord> GospelVerses => _selectedGospel?.Verses ?? new List<GospelVerseRecord>();
    public int? GospelNumber => _selectedGospel?.Number;
    public string? GospelTitle => _selectedGospel?.Title;
    /// <summary>
    /// The subtitle shown is the song's Category.
    /// </summary>
    public string? GospelSubtitle => _selectedGospel?.Category;

    public IReadOnlyList<GospelVerseRecord> SelectedGospelVerses
    {
        get => _selectedGospelVerses;
        set
        {
            this.RaiseAndSetIfChanged(ref _selectedGospelVerses, value ?? Array.Empty<GospelVerseRecord>());
            _currentGospelSubIndex = 0;
            RaiseGospelSubVerseChanged();
        }
    }

    public int CurrentGospelSubIndex
    {
        get => _currentGospelSubIndex;
        set
        {
            // Like CurrentNewSongSubIndex, this is unchecked and re-raises content on every set.
            _currentGospelSubIndex = value;
            RaiseGospelSubVerseChanged();
        }
    }

    private int GospelSubVerseCount =>
        _selectedGospel is null || _selectedGospelVerses.Count == 0
            ? 0
            : _selectedGospel.GetSubVersesFor(_selectedGospelVerses[0].Verse).Count;

    public bool HasPrevGospelSubVerse => _currentGospelSubIndex > 0;
    public bool HasNextGospelSubVerse => _currentGospelSubIndex < GospelSubVerseCount - 1;

    private void RaiseGospelSubVerseChanged()
    {
        this.RaisePropertyChanged(nameof(CurrentGospelSubIndex));
        this.RaisePropertyChanged(nameof(HasPrevGospelSubVerse));
        this.RaisePropertyChanged(nameof(HasNextGospelSubVerse));
        if (_selectedGospel != null && _selectedGospelVerses.Count > 0)
            RaiseContentChanged(new GospelSongPromptDocumentContent(_selectedGospel, _selectedGospelVerses.ToList(), _currentGospelSubIndex));
    }

    // === Memo ===

    private bool _isMemoOpen;

    /// <summary>A memo document is selected, so the memo editor has one to edit.</summary>
    public bool IsMemoOpen
    {
        get => _isMemoOpen;
        set => this.RaiseAndSetIfChanged(ref _isMemoOpen, value);
    }

    public string Memo
    {
        get => _memo;
        set
        {
            this.RaiseAndSetIfChanged(ref _memo, value ?? string.Empty);
            // Raised on every set, so each edit of the memo text reaches the document while the
            // memo tab is on screen.
            RaiseContentChanged(new MemoPromptDocumentContent(_memo));
        }
    }

    /// <summary>
    /// Only the content of the mode on screen is raised, so loading a document of another mode
    /// into the panel does not rewrite the active one.
    /// </summary>
    private void RaiseContentChanged(PromptDocumentContent content)
    {
        // For example, selecting a hymn while the Bible tab is shown raises nothing; a hymn
        // document is only written from the hymn tab.
        if (_isShowingDocument || content.Mode != PromptMode) return;
        ContentChanged?.Invoke(content);
    }

    /// <summary>
    /// Set by ShowDocument and SelectGospelKeepingDocuments around their selections; while it is
    /// true, RaiseContentChanged raises nothing.
    /// </summary>
    private bool _isShowingDocument;

    /// <summary>
    /// Shows a document's content in its tab: switches the tab and selects the document's song
    /// and verses, without raising <see cref="ContentChanged"/>.
    /// </summary>
    public void ShowDocument(PromptDocumentContent content)
    {
        try
        {
            // Set before the tab switch, so no setter below raises content. The finally clears it
            // even if a lookup throws.
            _isShowingDocument = true;
            PromptMode = content.Mode;
            switch (content)
            {
                case BiblePromptDocumentContent b:
                    // Each saved verse is looked up in the loaded Bible by book, chapter and
                    // verse. Verses that are not found give null, and OfType drops them.
                    SelectedBible = b.Verses
                        .Select(v => Bible.FirstOrDefault(x => x.Book == v.Book && x.Chapter == v.Chapter && x.Verse == v.Verse))
                        .OfType<Bible>().ToList();
                    break;
                case HymnSongDocumentContent h:
                    // The song is set before its verses, because the song setter resets the verse
                    // selection and HymnVerses reads the newly selected song. A number not in the
                    // loaded list falls back to the document's own song.
                    SelectedHymn = HymnList.FirstOrDefault(s => s.Number == h.Song.Number) ?? h.Song;
                    SelectedHymnVerses = Match(HymnVerses, h.Verses.Select(v => v.Verse));
                    break;
                case NewSongDocumentContent n:
                    SelectedNewSong = NewSongList.FirstOrDefault(s => s.Number == n.Song.Number) ?? n.Song;
                    SelectedNewSongVerses = Match(NewSongVerses, n.Verses.Select(v => v.Verse));
                    // Set after the verses, because setting the verses resets the sub-index to 0.
                    CurrentNewSongSubIndex = n.CurrentSubIndex;
                    break;
                case GospelSongPromptDocumentContent g:
                    // Matched on uuid and source together, since a local song and its server twin
                    // can share a uuid.
                    SelectedGospel = GospelList.FirstOrDefault(s => s.Uuid == g.Song.Uuid && s.Source == g.Song.Source) ?? g.Song;
                    // The result keeps the song's verse order, not the document's.
                    SelectedGospelVerses = GospelVerses.Where(v => g.Verses.Any(x => x.Verse == v.Verse)).ToList();
                    CurrentGospelSubIndex = g.CurrentSubIndex;
                    break;
                case MemoPromptDocumentContent m:
                    Memo = m.Text;
                    break;
            }
        }
        finally
        {
            _isShowingDocument = false;
        }
    }

    private static List<VerseRecord> Match(List<VerseRecord> verses, IEnumerable<string> labels)
    {
        // Labels are matched exactly; the result follows the song's order and drops labels the
        // song lacks. For example, labels 3 and 1 on verses 1 to 4 give verses 1 and 3.
        var wanted = labels.ToHashSet();
        return verses.Where(v => wanted.Contains(v.Verse)).ToList();
    }
}
