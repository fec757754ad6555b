/*
 * Presents one song found by a word search as a line of Avalonia inlines. It starts with a
 * right-aligned number label. Next comes either the title with the word highlighted, or the plain
 * title followed by the first verse containing the word, highlighted. Brushes come from the
 * SearchWindow passed in; Dispose drops that reference, after which both inline methods return
 * empty arrays.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using EvriTro.Views;

namespace EvriTro.Models;

/// <summary>
/// 단어 필터링 검색 결과 전용 하이라이팅 Song
/// </summary>
public class WordFilteredSong : FilteredSong, IDisposable
{
    private Song _song;
    private SearchWindow? _parentWindow;

    /// <summary>검색어</summary>
    protected string FilterWord { get; }

    /// <summary>검색 옵션: 제목에 검색어가 포함되는지 여부</summary>
    private bool _isTitle { get; }

    /// <summary>검색된 절 레코드</summary>
    public VerseRecord? MatchedVerseRecord { get; }

    /// <summary>검색된 절</summary>
    public string MatchedVerse { get; }

    /// <summary>
    /// isTitle selects which text gets highlighted; it is stored as given and not checked against
    /// the title.
    /// </summary>
    public WordFilteredSong(Song song, string word, bool isTitle, SearchWindow? parentWindow) : base(song)
    {
        _song = song;
        FilterWord = word;
        _isTitle = isTitle;
        // The first verse containing the word, shown as "1절 - text". Both stay empty for title
        // matches or when no verse contains the word.
        MatchedVerseRecord = isTitle ? null : song.Verses.FirstOrDefault(a => a.Text.Contains(word, StringComparison.Ordinal));
        MatchedVerse = MatchedVerseRecord is { } record ? $"{record.Verse} - {record.Text}" : string.Empty;
        _parentWindow = parentWindow;
    }

    protected override Inline[] GetHighlightedInlines()
    {
        var inlines = new List<Inline>();
        // Without a window there are no brushes, so nothing is produced.
        if (_parentWindow == null) return inlines.ToArray();
        inlines.Add(new InlineUIContainer(new TextBlock()
        {
            Text = $"{Song.Number} 장", FontWeight = FontWeight.Bold, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Right,
            Margin = Thickness.Parse("0,0,10,0"), Width = 50
        }) { BaselineAlignment = BaselineAlignment.Center });

        if (_isTitle)
        {
            // 제목 쿼리면 제목에서 매치
            var foundInlines = ProcessHighlightedInlines(_song.Title);
            inlines.AddRange(foundInlines);
        }
        else
        {
            // 본문 쿼리면 제목 그대로 표시
            inlines.Add(new Run(_song.Title) { Background = _parentWindow.DefaultBrush, Foreground = _parentWindow.Foreground, BaselineAlignment = BaselineAlignment.Center });
            inlines.Add(new LineBreak());
            // When no verse contains a non-empty word, MatchedVerse is empty and a single empty
            // run is added.
            var foundInlines = ProcessHighlightedInlines(MatchedVerse);
            inlines.AddRange(foundInlines);
        }
        return inlines.ToArray();
    }

    /// <summary>
    /// 색칠
    /// </summary>
    public IEnumerable<Inline> ProcessHighlightedInlines(string text)
    {
        var inlines = new List<Inline>();
        if (_parentWindow == null) return inlines.ToArray();
        // The search is ordinal and case-sensitive, and only the first occurrence is highlighted.
        // Example: text abcab with word ab gives an empty run, the accent run ab, and a run cab.
        int filterIndex = text.IndexOf(FilterWord, StringComparison.Ordinal);

        if (filterIndex < 0)
        {
            inlines.Add(new Run(text) { Background = _parentWindow.DefaultBrush, Foreground = _parentWindow.Foreground, BaselineAlignment = BaselineAlignment.Center });
            return inlines.ToArray();
        }

        int filterLast = filterIndex + FilterWord.Length;

        inlines.Add(new Run(text.Substring(0, filterIndex)) { Background = _parentWindow.DefaultBrush, Foreground = _parentWindow.ForegroundBrush, BaselineAlignment = BaselineAlignment.Center });
        inlines.Add(new Run(text.Substring(filterIndex, filterLast - filterIndex)) { Background = _parentWindow.AccentBrush, Foreground = _parentWindow.ForegroundBrush, BaselineAlignment = BaselineAlignment.Center });
        // The trailing run is added only when text remains after the match, while the leading run
        // is always added, even when empty.
        if (filterLast < text.Length)
        {
            inlines.Add(new Run(text.Substring(filterLast)) { Background = _parentWindow.DefaultBrush, Foreground = _parentWindow.ForegroundBrush, BaselineAlignment = BaselineAlignment.Center });
        }

        return inlines;
    }

    public void Dispose()
    {
        // Releasing the window reference makes later highlight calls return nothing.
        _parentWindow = null;
    }
}
