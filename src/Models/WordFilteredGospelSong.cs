using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using EvriTro.Views;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriTro.Models;

/// <summary>
/// Search result line for a word match in either the title or a verse. Matching is ordinal, so it
/// is case-sensitive throughout.
/// </summary>
public class WordFilteredGospelSong : FilteredGospelSong, IDisposable
{
    private SearchWindow? _parentWindow;
    public WordFilteredGospelSong(GospelSong song, string word, bool isTitle, SearchWindow parentWindow) : base(song)
    {
        FilterWord = word;
        _isTitle = isTitle;
        MatchedVerseRecord = isTitle ? null : song.Verses.FirstOrDefault(a => a.Text.Contains(word, StringComparison.Ordinal));
        // Uses the same first-matching verse as MatchedVerseRecord, prefixed with its verse label.
        // For example, verse 2 becomes "2 - text". It is empty for title matches or when no verse
        // contains the word.
        MatchedVerse = isTitle ? string.Empty : (song.Verses.FirstOrDefault(a => a.Text.Contains(word, StringComparison.Ordinal)) is GospelVerseRecord record ? $"{record.Verse} - {record.Text}" : string.Empty);
        MatchedSubIndex = ComputeMatchedSubIndex(song, isTitle, word);
        _parentWindow = parentWindow;
    }

    /// <summary>
    /// Returns the index of the sub-verse that contains the matched text in the full verse of the matched verse, or 0 if it is a title match or the sub-verse cannot be determined.
    /// This is used to determine which sub-verse line to show in search results for verse matches, since a verse may have multiple sub-verses and the matched text may be in a sub-verse other than the first one.
    /// </summary>
    private static int ComputeMatchedSubIndex(GospelSong song, bool isTitle, string word)
    {
        if (isTitle)
        {
            return 0;
        }
        var matchedFull = song.Verses.FirstOrDefault(v => v.Text.Contains(word, StringComparison.Ordinal));
        if (matchedFull == null)
        {
            return 0;
        }
        var subs = song.GetSubVersesFor(matchedFull.Verse);
        // Returns the first sub-verse containing the word. It falls back to 0 when the word is
        // found in no single sub-verse.
        for (int i = 0; i < subs.Count; i++)
        {
            if (subs[i].Text.Contains(word, StringComparison.Ordinal))
            {
                return i;
            }
        }
        return 0;
    }

    protected string FilterWord { get; }

    private bool _isTitle { get; }

    public GospelVerseRecord? MatchedVerseRecord { get; }

    public string MatchedVerse { get; }

    public int MatchedSubIndex { get; }

    /// <summary>
    /// Returns an array of Inline objects with highlighted parts of the song title or the matched verse (to be used in a TextBlock) 
    /// based on the provided filter word. The highlights are determined by case-sensitive matches of the filter word, 
    /// and are styled with a default background and foreground color for non-highlighted parts, 
    /// and an accent background for highlighted parts.
    /// Also includes the song number and source badge at the beginning and end of the inlines.
    /// </summary>
    protected override Inline[] GetHighlightedInlines()
    {
        var inlines = new List<Inline>();

        // The fixed 50-unit width with right alignment keeps song numbers lined up across result
        // rows.
        var songNoTextBlock = new TextBlock
        {
            Text = $"{Song.Number}",
            Width = 50.0d,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Margin = Thickness.Parse("0,0,10,0"),
        };
        inlines.Add(new InlineUIContainer(songNoTextBlock) { BaselineAlignment = BaselineAlignment.Center });

        // After Dispose the window brushes are unavailable, so the number, plain title and badge
        // are still shown.
        if (_parentWindow == null)
        {
            // The parent window has been released, so the title is shown without highlighting.
            inlines.Add(new Run(Song.Title) { BaselineAlignment = BaselineAlignment.Center });
            inlines.Add(BuildSourceBadgeInline(Song.Source));
            return inlines.ToArray();
        }

        if (_isTitle)
        {
            inlines.AddRange(ProcessHighlightedInlines(Song.Title));
        }
        else
        {
            inlines.Add(new Run(Song.Title)
            {
                Background = _parentWindow.DefaultBrush,
                Foreground = _parentWindow.Foreground,
                BaselineAlignment = BaselineAlignment.Center
            }

            );
            // Puts the matched verse on its own line below the title.
            inlines.Add(new LineBreak());
            inlines.AddRange(ProcessHighlightedInlines(MatchedVerse));
        }

        inlines.Add(BuildSourceBadgeInline(Song.Source));
        return inlines.ToArray();
    }

    /// <summary>
    /// Processes the provided text to find the first occurrence of the filter word and creates Run objects with appropriate background colors.
    /// For non-highlighted parts of the text, the default background color and the foreground color are used.
    /// For the highlighted part of the text, the accent background color and the foreground color are used.
    /// </summary>
    private IEnumerable<Inline> ProcessHighlightedInlines(string text)
    {
        var inlines = new List<Inline>();

        // Once disposed, this contributes no inlines at all.
        if (_parentWindow == null)
        {
            return inlines;
        }

        // Only the first occurrence is highlighted; later ones stay in the default style. When the
        // match is at index 0, the leading run is empty.
        var textStart = text.IndexOf(FilterWord, StringComparison.Ordinal);

        if (textStart < 0)
        {
            inlines.Add(new Run(text)
            {
                Background = _parentWindow.DefaultBrush,
                Foreground = _parentWindow.ForegroundBrush,
                BaselineAlignment = BaselineAlignment.Center
            }
            );
            return inlines;
        }

        // For example, "Amazing grace" with "grace" gives textStart 8 and textEnd 13, which equals
        // the length, so no trailing run is added.
        var textEnd = textStart + FilterWord.Length;

        // Non-highlighted part before the filter word
        inlines.Add(new Run(text[..textStart])
        {
            Background = _parentWindow.DefaultBrush,
            Foreground = _parentWindow.ForegroundBrush,
            BaselineAlignment = BaselineAlignment.Center
        }
        );

        // Highlighted part of the filter word
        inlines.Add(new Run(text[textStart..textEnd])
        {
            Background = _parentWindow.AccentBrush,
            Foreground = _parentWindow.ForegroundBrush,
            BaselineAlignment = BaselineAlignment.Center
        });

        // Non-highlighted part after the filter word
        if (textEnd < text.Length)
        {
            inlines.Add(new Run(text[textEnd..])
            {
                Background = _parentWindow.DefaultBrush,
                Foreground = _parentWindow.ForegroundBrush,
                BaselineAlignment = BaselineAlignment.Center
            }
            );
        }

        return inlines;
    }

    /// <summary>
    /// Implements the IDisposable interface to clean up resources. 
    /// In this case, it releases the reference to the parent window.
    /// </summary>
    public void Dispose()
    {
        // Once cleared, later rendering takes the unhighlighted path. Calling this again has no
        // further effect.
        _parentWindow = null;
    }
}
