/*
 * Runs a pop-up search window that filters Bible verses, hymns, new songs or gospel songs as the
 * user types, and reports the picked item through events. Text changes are debounced, then routed
 * by the view model's PromptMode to a filter that rebuilds FilteredItems and resizes the window
 * through RecalculatePosition. Enter and double-tap pick an item, and F6 raises OnSelectNone.
 * Escape, a pick or a loss of focus starts PendingClose, which waits briefly and closes unless
 * focus has come back. The static Instance, set on load and cleared on close, is handed to
 * word-match results, and the brushes follow the active theme.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Themes.Fluent;
using DynamicData;
using EvriTro.Models;
using EvriTro.ViewModels;
using Serilog;

namespace EvriTro.Views;

public partial class SearchWindow : Window
{
    /// <summary>
    /// Start colors that hold until PrepareBrushes sets Color on these same objects. The shown code
    /// never replaces them, so anything holding a brush sees theme changes.
    /// </summary>
    internal SolidColorBrush AccentBrush { get; private set; } = new(Colors.DarkGreen);
    internal SolidColorBrush DefaultBrush { get; private set; } = new(Colors.Transparent);
    internal SolidColorBrush ForegroundBrush { get; private set; } = new(Colors.White);

    /// <summary>
    /// Screen position and bounds of the parent, used only by RecalculatePosition to size and
    /// centre this window.
    /// </summary>
    public PixelPoint ParentPosition { get; init; }
    public Rect ParentBounds { get; init; }

    /// <summary>
    /// Must be assigned before Show or ShowOwned, because RecalculatePosition dereferences it and
    /// the Loaded default is only supplied afterwards.
    /// </summary>
    public SearchViewModel? ViewModel { get; set; }

    /// <summary>
    /// Raised from ProcessSelectItem, one event per PromptMode, with the selected list item.
    /// </summary>
    public event Action<Bible>? OnSelectBible;
    public event Action<FilteredSong>? OnSelectHymn;
    public event Action<FilteredSong>? OnSelectNewSong;
    public event Action<FilteredGospelSong>? OnSelectGospel;

    /// <summary>
    /// Raised by F6 in the search box; no selection or close goes with it.
    /// </summary>
    public event Action? OnSelectNone;

    /// <summary>
    /// Set when the window loads and cleared in PendingClose and OnClosed. It is passed to
    /// word-match results, so it is null for results built before load or after close.
    /// </summary>
    private static SearchWindow? Instance { get; set; }

    /// <summary>
    /// _gotFocus lets PendingClose see that focus returned during its delay. _isClosing stops
    /// OnLostFocus from scheduling a second close while one is pending.
    /// </summary>
    private bool _gotFocus;
    private bool _isClosing;

    // UX tunables
    private const int FilterDebounceDelayMs = 50;

    /// <summary>
    /// All groups are optional, so this matches at position 0 for any input. For "Gen 3:16" the
    /// groups are book "Gen ", chapter "3" and verse "16"; a space works as well as a colon.
    /// </summary>
    private static readonly Regex FilterQueryRegex = new Regex(
        @"(?<book>\D*)((?<chapter>\d+)([ :](?<verse>\d+))?)?",
        RegexOptions.Compiled);

    /// <summary>
    /// Splits "word:book" into a search word and an optional book limit. "grace" alone leaves book
    /// empty.
    /// </summary>
    private static readonly Regex FilterWordRegex = new Regex(
        @"(?<word>[^:]+)(:(?<book>.+))?",
        RegexOptions.Compiled);

    // dispose-safe debounce gate
    private CancellationTokenSource? _filterCts;

    public SearchWindow()
    {
        InitializeComponent();
        HanjaKeyHintBehavior.Wire(SearchBox);
        // The list marks Enter handled itself, so the handler asks for handled events too.
        SearchList.AddHandler(KeyDownEvent, ListBox_OnKeyDown, RoutingStrategies.Bubble, handledEventsToo: true);

        Loaded += (_, _) =>
        {
            PrepareBrushes();

            // A view model set by the caller is kept. Otherwise the window starts in Bible mode
            // with empty sources, so every filter yields nothing.
            ViewModel ??= new SearchViewModel
            {
                PromptMode = PromptMode.Bible,
                SourceBible = new ObservableCollection<Bible>(),
                SourceHymn = new ObservableCollection<Song>(),
                SourceNewSong = new ObservableCollection<Song>(),
                SourceGospel = new ObservableCollection<GospelSong>()
            };

            DataContext = ViewModel;

            SearchBox.Focus();
            // Published only after load, so word-match results built from here on get a live
            // window.
            Instance = this;
        };

        // Track theming changes to keep brushes in sync
        ActualThemeVariantChanged += (sender, e) =>
        {
            PrepareBrushes();
        };
    }

    protected override void OnGotFocus(FocusChangedEventArgs e)
    {
        base.OnGotFocus(e);
        Log.Debug("OnGotFocus {e.Source}", e.Source);

        // Any focus arriving inside this window, including from a click in the list, cancels a
        // pending close.
        _gotFocus = true;
        if (e.Source == SearchBox)
        {
            IMEHelper.SetNativeIME();
        }
    }

    protected override void OnLostFocus(FocusChangedEventArgs e)
    {
        base.OnLostFocus(e);
        Log.Debug("OnLostFocus {e.Source}", e.Source);

        if (_isClosing)
        {
            return;
        }

        _gotFocus = false;

        // Deferred rather than immediate, so moving focus between the box and the list does not
        // close the window.
        _ = PendingClose();
    }

    private async Task PendingClose()
    {
        // Set first, so a further focus loss during the delay does not start another close.
        _isClosing = true;
        // Grace period of 100 ms in which OnGotFocus can set _gotFocus and keep the window open.
        await Task.Delay(100);
        if (_gotFocus)
        {
            Log.Debug("_gotFocus is true");
            _isClosing = false;
            return;
        }

        Instance = null;
        Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);

        // Cleanup
        Instance = null;
        // Cancelling makes a debounced FilterTextChanged still waiting return early instead of
        // touching a closed window.
        _filterCts?.Cancel();
        _filterCts?.Dispose();
        _filterCts = null;
    }

    public override void Show()
    {
        RecalculatePosition();

        base.Show();
    }

    public void ShowOwned(Window owner)
    {
        RecalculatePosition();

        base.Show(owner);
    }

    private void RecalculatePosition()
    {
        // Half the parent's width, centred horizontally. A 1000-wide parent at X 200 gives Width
        // 500 and X 200 + 250 = 450.
        Width = ParentBounds.Width * 0.5;
        // With no results the window shrinks to a 60-pixel strip holding just the search box;
        // otherwise it takes half the parent's height.
        Height = ViewModel!.FilteredItems.Count switch
        {
            0 => 60,
            _ => ParentBounds.Height * 0.5
        };
        Position = new(
            (int)(ParentPosition.X + ((ParentBounds.Width - Width) / 2)),
            ParentPosition.Y + 90
        );
    }

    private async void FilterTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (ViewModel == null) return;
        if (e.Source is not TextBox filterTextBox)
            return;

        // Debounce/cancel previous
        _filterCts?.Cancel();
        _filterCts = new CancellationTokenSource();
        var token = _filterCts.Token;

        try
        {
            await Task.Delay(FilterDebounceDelayMs, token);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Catches a cancel that landed after the delay finished but before this continuation ran.
        if (token.IsCancellationRequested) return;

        var text = filterTextBox.Text ?? string.Empty;
        // The IMEHelper composition string is appended to the box text, so text still being
        // composed is searched too.
        text += IMEHelper.GetCompositionString();

        Log.Debug("FilterTextChanged: {filterTextBox.Text}", text);

        if (string.IsNullOrEmpty(text))
        {
            ViewModel.FilteredItems.Clear();
            RecalculatePosition();
            return;
        }

        if (ViewModel.PromptMode == PromptMode.Bible)
        {
            // Book/chapter/verse parsing is tried first; only when it rejects the input is the
            // text treated as a word search.
            FilterBible(text);
        }
        else if (ViewModel.PromptMode is PromptMode.Hymn or PromptMode.NewSong)
        {
            FilterHymn(text);
        }
        else if (ViewModel.PromptMode == PromptMode.GospelSong)
        {
            FilterGospel(text);
        }
    }

    private void FilterBible(string text)
    {
        if (FilterByQuery(text))
            return;

        FilterByWord(text);
    }

    /// <summary>
    /// Tries to handle the input as a book/chapter/verse query.
    /// Returns true when the input is acceptable (even if results are empty).
    /// </summary>
    private bool FilterByQuery(string query)
    {
        var match = FilterQueryRegex.Match(query);
        if (!match.Success)
            return false;

        var book = match.Groups["book"].Value.Trim();
        var chapter = match.Groups["chapter"].Value;
        var verse = match.Groups["verse"].Value;
        Log.Debug($"FilterTextChanged regex: {book} {chapter} {verse}");

        var sourceBooksFiltered = ViewModel!.SourceBible.AsEnumerable();
        // When IsInitialString accepts the book text, it is matched as a substring of the
        // BookNameInitials keys. The verses kept are those whose Book appears in the value lists
        // of any matching key.
        if (KoreanStringExtension.IsInitialString(book))
        {
            var matchedKeys = BookExtension.BookNameInitials.Keys
                .Where(a => a.Contains(book))
                .ToList();
            if (matchedKeys.Count == 0)
            {
                Log.Debug("No matched Key");
                // An unmatched book returns false, which is the usual route to the word search,
                // since the regex itself never fails.
                return false;
            }

            foreach (var key in matchedKeys)
            {
                Log.Debug("matched Key: {key}", key);
            }

            var books = BookExtension.BookNameInitials
                .Where(a => a.Key.Contains(book))
                .SelectMany(a => a.Value);

            sourceBooksFiltered = sourceBooksFiltered
                .Where(a => books.Contains(a.Book));
        }
        else
        {
            try
            {
                // Any exception from FromKorean is treated as "not a book name", again handing the
                // input to the word search.
                var eBook = book.FromKorean();
                sourceBooksFiltered = sourceBooksFiltered
                    .Where(a => a.Book == eBook);
            }
            catch (Exception exception)
            {
                Log.Error("Book not found. {ex}", exception);
                return false;
            }
        }

        if (!string.IsNullOrEmpty(chapter))
        {
            // Prefix match on the number's text, so chapter "3" keeps chapters 3 and 30 to 39;
            // results narrow while digits are still being typed.
            sourceBooksFiltered = sourceBooksFiltered
                .Where(a => a.Chapter.ToString().StartsWith(chapter));
        }

        if (!string.IsNullOrEmpty(verse))
        {
            sourceBooksFiltered = sourceBooksFiltered
                .Where(a => a.Verse.ToString().StartsWith(verse));
        }

        // Replaced with a new collection rather than cleared, even when it is empty; true still
        // means the input was taken as a reference.
        ViewModel.FilteredItems = new ObservableCollection<IHighlightedInlines>(
            sourceBooksFiltered.Select(a => new FilteredBible(a)));

        RecalculatePosition();
        return true;
    }

    private void FilterByWord(string text)
    {
        // finalResult starts empty, so an early return still publishes an empty list from the
        // finally block.
        IEnumerable<FilteredBible> sourceBooksFiltered = [];
        var finalResult = sourceBooksFiltered.ToList();
        try
        {
            var match = FilterWordRegex.Match(text);
            if (!match.Success)
            {
                return;
            }

            var word = match.Groups["word"].Value.Trim();
            var book = match.Groups["book"].Value.Trim();

            // Builds the full verse list once and materialises it, so the optional book filter and
            // the word match run over the same FilteredBible objects.
            sourceBooksFiltered = ViewModel!.SourceBible.Select(b => new FilteredBible(b));
            finalResult = sourceBooksFiltered.ToList();
            if (!string.IsNullOrEmpty(book))
            {
                try
                {
                    var eBook = book.FromKorean();
                    // For "grace:Romans" only verses whose Book equals the converted "Romans" go
                    // on to the word match.
                    sourceBooksFiltered = finalResult.Where(b => b.Book == eBook);
                }
                catch (Exception)
                {
                    // An unknown book limit finds nothing, rather than every verse unfiltered.
                    finalResult = [];
                    return;
                }
            }

            sourceBooksFiltered = sourceBooksFiltered
                .Select(b => new WordFilteredBible(b, word, Instance))
                .Where(b => b.IsMatch);
            finalResult = sourceBooksFiltered.ToList();
        }
        finally
        {
            // Runs on every exit path, so the list and window size always reflect this search,
            // even an empty one.
            if (ViewModel != null)
            {
                ViewModel.FilteredItems = new ObservableCollection<IHighlightedInlines>(finalResult);
            }

            RecalculatePosition();
        }
    }

    private void FilterHymn(string text)
    {
        // Hymn and NewSong share this filter and differ only in the source list; any other mode
        // leaves the results untouched.
        var songs = ViewModel.PromptMode switch
        {
            PromptMode.Hymn => ViewModel.SourceHymn,
            PromptMode.NewSong => ViewModel.SourceNewSong,
            _ => null
        };

        if (songs == null)
            return;

        var query = text.Trim();
        if (string.IsNullOrEmpty(query))
        {
            ViewModel.FilteredItems.Clear();
            RecalculatePosition();
            return;
        }

        // An all-digit query matches anywhere in the song number, so "12" keeps 12, 112 and 120.
        if (int.TryParse(query, out var songNumber))
        {
            var filtered = songs
                .Where(s => s.Number.ToString().Contains(query, StringComparison.Ordinal))
                .Select(s => new FilteredSong(s));

            ViewModel.FilteredItems.Clear();
            ViewModel.FilteredItems.AddRange(filtered);
            RecalculatePosition();
            return;
        }

        var lyricsOnly = false;
        // A leading "!" searches lyrics only, so "!grace" skips titles. A lone "!" is kept and
        // searched as literal text.
        if (query[0] == '!' && query.Length > 1)
        {
            query = query[1..];
            lyricsOnly = true;
        }

        var filteredSongs = songs
            .Select(hymn =>
            {
                // Ordinal comparison keeps matching exact, with no culture or case folding.
                var isMatchingTitle = !lyricsOnly && hymn.Title.Contains(query, StringComparison.Ordinal);
                var isMatchingLyrics = hymn.Verses.Any(v => v.Text.Contains(query, StringComparison.Ordinal));
                // Non-matches become null and are removed by the Where below; the title-match flag
                // goes to WordFilteredSong.
                return !isMatchingTitle && !isMatchingLyrics
                    ? null
                    : new WordFilteredSong(hymn, query, isMatchingTitle, Instance);
            })
            .Cast<WordFilteredSong>()
            .Where(h => h is not null);

        ViewModel.FilteredItems.Clear();
        ViewModel.FilteredItems.AddRange(filteredSongs);
        RecalculatePosition();
    }

    private void FilterGospel(string text)
    {
        // Same number, "!" and title/lyrics rules as FilterHymn, applied to the gospel source and
        // its own result types.
        var songs = ViewModel.SourceGospel;

        var query = text.Trim();
        if (string.IsNullOrEmpty(query))
        {
            ViewModel.FilteredItems.Clear();
            RecalculatePosition();
            return;
        }

        if (int.TryParse(query, out var songNumber))
        {
            var filtered = songs
                .Where(s => s.Number.ToString().Contains(query, StringComparison.Ordinal))
                .Select(s => new FilteredGospelSong(s));

            ViewModel.FilteredItems.Clear();
            ViewModel.FilteredItems.AddRange(filtered);
            RecalculatePosition();
            return;
        }

        var lyricsOnly = false;
        if (query[0] == '!' && query.Length > 1)
        {
            query = query[1..];
            lyricsOnly = true;
        }

        var filteredSongs = songs
            .Select(gospel =>
            {
                var isMatchingTitle = !lyricsOnly && gospel.Title.Contains(query, StringComparison.Ordinal);
                var isMatchingLyrics = gospel.Verses.Any(v => v.Text.Contains(query, StringComparison.Ordinal));
                return !isMatchingTitle && !isMatchingLyrics
                    ? null
                    : new WordFilteredGospelSong(gospel, query, isMatchingTitle, Instance);
            })
            .Cast<WordFilteredGospelSong>()
            .Where(g => g is not null);

        ViewModel.FilteredItems.Clear();
        ViewModel.FilteredItems.AddRange(filteredSongs);
        RecalculatePosition();
    }

    private void ListBox_OnDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Ignores double-taps raised through any other sender.
        if (!sender!.Equals(SearchList))
        {
            return;
        }
        ProcessSelectItem();
    }

    private void ListBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (!sender!.Equals(SearchList))
        {
            return;
        }

        switch (e.Key)
        {
            case Key.Escape:
                // Escape clears _gotFocus and starts the delayed close; focus arriving within the
                // delay still keeps the window open.
                _gotFocus = false;
                _isClosing = true;
                _ = PendingClose();
                break;
            case Key.Enter:
                ProcessSelectItem();
                break;
        }
    }

    /// <summary>
    /// Only a selected item of the type the current mode expects raises an event; hymn and new-song
    /// picks that IsEmptySong reports are skipped.
    /// </summary>
    private void ProcessSelectItem()
    {
        try
        {
            if (ViewModel == null)
                return;

            if (ViewModel.PromptMode == PromptMode.Bible)
            {
                if (SearchList.SelectedItem is not Bible selected)
                    return;

                Log.Debug("selected: {selected}", selected);
                OnSelectBible?.Invoke(selected);
                return;
            }

            if (ViewModel.PromptMode == PromptMode.Hymn)
            {
                if (SearchList.SelectedItem is not FilteredSong selected
                    || selected.Song.IsEmptySong())
                {
                    return;
                }

                Log.Debug("selected: {selected}", selected.Song);
                OnSelectHymn?.Invoke(selected);
                return;
            }

            if (ViewModel.PromptMode == PromptMode.NewSong)
            {
                if (SearchList.SelectedItem is not FilteredSong selected
                    || selected.Song.IsEmptySong())
                {
                    return;
                }

                Log.Debug("selected: {selected}", selected.Song);
                OnSelectNewSong?.Invoke(selected);
                return;
            }

            if (ViewModel.PromptMode == PromptMode.GospelSong)
            {
                if (SearchList.SelectedItem is not FilteredGospelSong selected)
                    return;

                Log.Debug("selected gospel: {selected}", selected.Song.Title);
                OnSelectGospel?.Invoke(selected);
            }
        }
        finally
        {
            // In finally, so every pick attempt starts the close, including one with no valid
            // selection or no view model.
            _gotFocus = false;
            _isClosing = true;
            _ = PendingClose();
        }
    }

    private void SearchBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Escape:
                _gotFocus = false;
                _isClosing = true;
                _ = PendingClose();
                break;
            case Key.F6:
                // Raises OnSelectNone only; the window stays open.
                OnSelectNone?.Invoke();
                break;
            // Enter picks the highlighted result, or the first one when nothing is highlighted.
            case Key.Enter:
            {
                // With no results Enter does nothing, and the window is not closed.
                if (SearchList.Items.Count == 0)
                {
                    return;
                }

                if (SearchList.SelectedIndex == -1)
                {
                    // With nothing highlighted, the first result is selected so Enter acts on it.
                    SearchList.SelectedIndex = 0;
                }

                ProcessSelectItem();
                break;
            }
        }
    }

    /// <summary>
    /// Recompute brush colors from the currently active theme resources.
    /// </summary>
    private void PrepareBrushes()
    {
        var app = Application.Current;
        if (app is null)
        {
            return;
        }

        var variant = app.ActualThemeVariant;

        // Only the first FluentTheme among the app styles is read; without one the brushes keep
        // their colors.
        var fluent = app.Styles.OfType<FluentTheme>().FirstOrDefault();
        if (fluent is null)
        {
            return;
        }

        // App.axaml declares no palette, so the accent then comes from the theme's own resources.
        IResourceNode palette = fluent.Palettes.TryGetValue(variant, out var declared) ? declared : app;

        // Returning here also leaves the accent unchanged, so both brushes update together or not
        // at all.
        if (!app.TryGetResource("TextControlForeground", variant, out var resource))
        {
            return;
        }

        // The accent keeps its previous color when the lookup fails or yields null.
        AccentBrush.Color =
            palette.TryGetResource("SystemAccentColorLight1", variant, out var accent)
                ? accent is not null ? (Color)accent : AccentBrush.Color
                : AccentBrush.Color;

        // A foreground resource that is not a SolidColorBrush leaves the current color in place.
        ForegroundBrush.Color = (resource as SolidColorBrush)?.Color ?? ForegroundBrush.Color;
    }
}
