/*
 * Tests build a SearchWindow around a SearchViewModel fed small fixed Bible, hymn, new song and
 * gospel collections. Each query is typed into SearchBox, and FilteredItems is read after the
 * dispatcher has run long enough for the debounce to fire. Result types tell the search kinds
 * apart: plain Bible or FilteredSong items come from reference or number matches, and Word* items
 * come from word matches. Other tests check the theme brush, the selection events that Enter
 * raises from the box and from the list, and the equality of prompt document keys.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using EvriTro.Models;
using EvriTro.ViewModels;
using EvriTro.Views;
using Xunit;

namespace EvriTro.Tests;

/// <summary>
/// Search rules through SearchWindow + SearchViewModel, joined as MainWindow.OpenSearchWindow does.
/// </summary>
public class SearchTests
{
    private static Bible Verse(Book book, int chapter, int verse, string text) =>
        new() { Book = book, Chapter = chapter, Verse = verse, Text = text };

    /// <summary>
    /// Genesis 1 and 10 show chapter prefix matching; John, 1 John and 2 John share abbreviations
    /// and initials.
    /// </summary>
    private static readonly Bible[] Verses =
    [
        Verse(Book.Genesis, 1, 1, "태초에 하나님이 천지를 창조하시니라"),
        Verse(Book.Genesis, 1, 3, "하나님이 가라사대 빛이 있으라 하시매 빛이 있었고"),
        Verse(Book.Genesis, 10, 2, "야벳의 아들은 고멜과 마곡과 마대와 야완과 두발과 메섹과 디라스요"),
        Verse(Book.John, 3, 16, "하나님이 세상을 이처럼 사랑하사"),
        Verse(Book.FirstJohn, 3, 16, "그가 우리를 위하여 목숨을 버리셨으니 우리가 이로써 사랑을 알고"),
        Verse(Book.SecondJohn, 1, 1, "장로인 나는 택하심을 받은 부녀와 그의 자녀들에게 편지하노니"),
    ];

    /// <summary>
    /// Verse labels come from position: the first text becomes "1절", the second "2절", and so on.
    /// </summary>
    private static Song MakeSong(int number, string title, params string[] verses)
    {
        var song = new Song(new SongRecord { Number = number, Title = title });
        for (var i = 0; i < verses.Length; i++)
            song.Verses.Add(new VerseRecord { SongNumber = number, Verse = $"{i + 1}절", Text = verses[i] });
        return song;
    }

    /// <summary>
    /// Each verse is split on '/' into sub-verses numbered from 0. For example, "주님 찬양해/기쁨으로" gives
    /// SubIndex 0 and 1. The Uuid is "g" plus the number, such as g15.
    /// </summary>
    private static GospelSong MakeGospel(int number, string title, params string[] verses)
    {
        var song = new GospelSong(new GospelSongRecord { Uuid = $"g{number}", Number = number, Title = title, Category = "" });
        for (var i = 0; i < verses.Length; i++)
        {
            song.Verses.Add(new GospelVerseRecord { SongUuid = song.Uuid, Verse = $"{i + 1}절", Text = verses[i] });
            var lines = verses[i].Split('/');
            for (var j = 0; j < lines.Length; j++)
                song.SubVerses.Add(new GospelSubVerseRecord { SongUuid = song.Uuid, Verse = $"{i + 1}절", SubIndex = j, Text = lines[j] });
        }
        return song;
    }

    private static SearchWindow Open(PromptMode mode)
    {
        var window = new SearchWindow { ParentBounds = new Rect(0, 0, 1600, 900) };
        window.ViewModel = new SearchViewModel
        {
            PromptMode = mode,
            SourceBible = new ObservableCollection<Bible>(Verses),
            SourceHymn = new ObservableCollection<Song>
            {
                MakeSong(1, "만복의 근원 하나님", "만복의 근원 하나님 온 백성 찬송 드리고"),
                MakeSong(10, "언덕 위의 집", "주님 곁에 살리라"),
                MakeSong(21, "갈보리", "저 높은 언덕 위에 십자가"),
                MakeSong(33, "예수 사랑하심은", "예수 사랑하심은 거룩하신 말일세"),
            },
            SourceNewSong = new ObservableCollection<Song> { MakeSong(7, "새 노래로", "새 노래로 여호와께") },
            SourceGospel = new ObservableCollection<GospelSong>
            {
                MakeGospel(5, "주님 찬양", "주님 찬양해/기쁨으로"),
                MakeGospel(15, "은혜", "나의 나 된 것은/다 하나님 은혜라"),
            },
        };
        // Shows the window and runs queued jobs so it is laid out before any typing.
        window.Show();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>Types the query and waits past the 50 ms debounce.</summary>
    private static List<IHighlightedInlines> Search(SearchWindow window, string text)
    {
        window.SearchBox.Text = text;
        // Keeps the dispatcher running for 250 ms in 10 ms steps, so the debounce timer can fire;
        // the final RunJobs handles work it queued.
        var until = DateTime.UtcNow.AddMilliseconds(250);
        while (DateTime.UtcNow < until)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
        Dispatcher.UIThread.RunJobs();
        return window.ViewModel!.FilteredItems.ToList();
    }

    /// <summary>
    /// Word results cast to Bible too, so this gives references for both kinds of result.
    /// </summary>
    private static string[] Refs(IEnumerable<IHighlightedInlines> items) =>
        items.Cast<Bible>().Select(b => $"{b.Book} {b.Chapter}:{b.Verse}").ToArray();

    private static void PressEnter(SearchWindow window)
    {
        // Raises KeyDown straight on the box instead of simulating a physical key.
        window.SearchBox.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public void Bible_book_by_full_name_abbreviation_and_initials()
    {
        var window = Open(PromptMode.Bible);

        Assert.Equal(["Genesis 1:1"], Refs(Search(window, "창세기 1:1")));
        // Chapter and verse match as prefixes: "1" takes chapters 1 and 10.
        Assert.Equal(["Genesis 1:1", "Genesis 1:3", "Genesis 10:2"], Refs(Search(window, "창 1")));
        Assert.Equal(["John 3:16"], Refs(Search(window, "요 3:16")));
        Assert.Equal(["FirstJohn 3:16"], Refs(Search(window, "요일 3:16")));
        // Hangul initials of a book name work as a book name.
        Assert.Equal(["Genesis 1:3"], Refs(Search(window, "ㅊㅅㄱ 1:3")));
        // 요한일서 and 요한이서 share the initials ㅇㅎㅇㅅ.
        Assert.Equal(["FirstJohn 3:16", "SecondJohn 1:1"], Refs(Search(window, "ㅇㅎㅇㅅ")));
        // Reference queries give plain Bible items, never word results.
        Assert.All(Search(window, "창 1"), item => Assert.IsNotType<WordFilteredBible>(item));
    }

    [AvaloniaFact]
    public void Bible_word_search_with_optional_book_limit_and_unknown_book_fallback()
    {
        var window = Open(PromptMode.Bible);

        var all = Search(window, "사랑");
        // No book name matches, so every result is a word match.
        Assert.All(all, item => Assert.IsType<WordFilteredBible>(item));
        Assert.Equal(["John 3:16", "FirstJohn 3:16"], Refs(all));
        // Text after the colon limits the word search to that book.
        Assert.Equal(["FirstJohn 3:16"], Refs(Search(window, "사랑:요일")));
        // "빛이" is no book name, so it is searched as a word.
        Assert.Equal(["Genesis 1:3"], Refs(Search(window, "빛이")));
        // A book that doesn't exist gives no Bible results by book; the word search finds nothing.
        Assert.Empty(Search(window, "없는책 1:1"));
        // An unknown book after the colon gives nothing rather than the whole Bible.
        Assert.Empty(Search(window, "사랑:없는책"));
    }

    [AvaloniaFact]
    public void Songs_by_number_title_and_lyrics()
    {
        var hymn = Open(PromptMode.Hymn);

        // A number matches every song number containing it.
        Assert.Equal([1, 10, 21], Search(hymn, "1").Cast<FilteredSong>().Select(s => s.Song.Number));
        var byWord = Search(hymn, "언덕").Cast<WordFilteredSong>().ToList();
        Assert.Equal([10, 21], byWord.Select(s => s.Song.Number));
        // A title match records no verse.
        Assert.Null(byWord[0].MatchedVerseRecord);
        // "!" limits the search to lyrics and records the matched verse.
        var lyric = Assert.Single(Search(hymn, "!언덕").Cast<WordFilteredSong>());
        Assert.Equal(21, lyric.Song.Number);
        Assert.Equal("1절", lyric.MatchedVerseRecord!.Verse);

        var newSong = Open(PromptMode.NewSong);
        Assert.Equal(7, Assert.IsType<FilteredSong>(Assert.Single(Search(newSong, "7"))).Song.Number);

        var gospel = Open(PromptMode.GospelSong);
        // "5" matches 5 and 15 by number.
        Assert.Equal([5, 15], Search(gospel, "5").Cast<FilteredGospelSong>().Select(s => s.Song.Number));
        Assert.Equal(5, Assert.Single(Search(gospel, "찬양").Cast<FilteredGospelSong>()).Song.Number);
        var sub = Assert.IsType<WordFilteredGospelSong>(Assert.Single(Search(gospel, "!은혜")));
        Assert.Equal(15, sub.Song.Number);
        // The matched sub-verse is the second '/' part of the second verse, so its index is 1.
        Assert.Equal(1, sub.MatchedSubIndex);
    }

    [AvaloniaFact]
    public void Word_match_text_takes_the_theme_foreground()
    {
        // App.axaml declares no palette; the brush must still follow the theme, not stay white.
        var window = Open(PromptMode.Bible);
        // The expected brush is read from the app's current theme variant.
        Assert.True(Application.Current!.TryGetResource("TextControlForeground", Application.Current.ActualThemeVariant, out var brush));
        Assert.Equal(((Avalonia.Media.ISolidColorBrush)brush!).Color, window.ForegroundBrush.Color);
    }

    [AvaloniaFact]
    public void Enter_takes_the_first_result_of_its_mode()
    {
        var bible = Open(PromptMode.Bible);
        Bible? chosen = null;
        bible.OnSelectBible += b => chosen = b;
        Search(bible, "창 1");
        // Enter in the box raises the event of the current mode with the first result.
        PressEnter(bible);
        Assert.Equal((Book.Genesis, 1, 1), (chosen!.Book, chosen.Chapter, chosen.Verse));

        var hymn = Open(PromptMode.Hymn);
        FilteredSong? song = null;
        hymn.OnSelectHymn += s => song = s;
        // Fails at once if hymn mode raises the new song event.
        hymn.OnSelectNewSong += _ => Assert.Fail("new song raised in hymn mode");
        Search(hymn, "!언덕");
        PressEnter(hymn);
        Assert.Equal(21, song!.Song.Number);

        var gospel = Open(PromptMode.GospelSong);
        FilteredGospelSong? gospelSong = null;
        gospel.OnSelectGospel += g => gospelSong = g;
        Search(gospel, "은혜");
        PressEnter(gospel);
        Assert.Equal("g15", gospelSong!.Song.Uuid);
    }

    [AvaloniaFact]
    public void Enter_in_the_list_takes_the_highlighted_result()
    {
        var window = Open(PromptMode.Bible);
        Bible? chosen = null;
        window.OnSelectBible += b => chosen = b;
        var results = Search(window, "창 1");
        // Highlights the second row and gives it focus, so Enter comes from the list and not from
        // the box.
        window.SearchList.SelectedIndex = 1;
        window.SearchList.ContainerFromIndex(1)!.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Dispatcher.UIThread.RunJobs();
        // The event carries the highlighted result object itself.
        Assert.Same(results[1], chosen);
    }

    [Fact]
    public void Same_result_gives_equal_keys()
    {
        var song = MakeSong(21, "갈보리", "저 높은 언덕 위에", "험한 십자가");
        // Hymn keys depend on number and verses, not on title or text, so songs built from
        // different lyrics give equal keys.
        Assert.Equal(
            PromptDocumentKeyFactory.FromHymnSelection(song, song.Verses, includeVerses: true),
            PromptDocumentKeyFactory.FromHymnSelection(MakeSong(21, "갈보리", "a", "b"), song.Verses.ToList(), includeVerses: true));
        // Different verse lists, and a hymn compared with a new song with the same number, give
        // different keys.
        Assert.NotEqual<IPromptKey?>(new HymnVersesKey(21, [1, 2]), new HymnVersesKey(21, [1]));
        Assert.NotEqual<IPromptKey?>(new HymnKey(21), new NewSongKey(21));
        Assert.NotEqual(
            PromptDocumentKeyFactory.FromHymnSelection(song, song.Verses, includeVerses: true),
            PromptDocumentKeyFactory.FromNewSongSelection(song, song.Verses, includeVerses: true));
        // Bible keys ignore verse text and the order of verses.
        Assert.Equal(
            PromptDocumentKeyFactory.FromBibleVerses([Verses[0]]),
            PromptDocumentKeyFactory.FromBibleVerses([Verse(Book.Genesis, 1, 1, "")]));
        Assert.Equal(
            PromptDocumentKeyFactory.FromBibleVerses([Verses[3], Verses[0]]),
            PromptDocumentKeyFactory.FromBibleVerses([Verses[0], Verses[3]]));
    }
}
