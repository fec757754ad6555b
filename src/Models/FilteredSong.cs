/*
 * Wraps a Song as list content made of Avalonia inlines: a bold, right-aligned number block of
 * fixed width, then the title run, both centered on the text baseline.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace EvriTro.Models;

public class FilteredSong : IHighlightedInlines
{
    public FilteredSong(Song song)
    {
        Song = song;
    }

    /// <summary>
    /// Rebuilt on every read, so each access creates new TextBlock and Run objects.
    /// </summary>
    public Inline[] HighlightedInlines => GetHighlightedInlines();

    public Song Song { get; }

    protected virtual Inline[] GetHighlightedInlines()
    {
        if (Song.IsEmptySong())
            return [];

        TextBlock numberTextBlock = new TextBlock()
        {
            Text = $"{Song.Number} 장",
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Margin = Thickness.Parse("0,0,10,0")
        };
        // The fixed 50-unit width keeps numbers of different lengths lined up in one column.
        numberTextBlock.Width = 50;

        return [
            new InlineUIContainer(numberTextBlock) { BaselineAlignment = BaselineAlignment.Center },
            new Run(Song.Title) { BaselineAlignment = BaselineAlignment.Center},
        ];
    }
}
