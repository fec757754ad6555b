/*
 * Builds the inlines of one list row for a GospelSong: a bold, right-aligned number in a
 * fixed-width box, then the title, then a colored badge showing whether the song comes from the
 * server or is local. The two badge brushes are static and shared by every row. The number box and
 * badge controls are built again on each read of HighlightedInlines.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;

namespace EvriTro.Models;

public class FilteredGospelSong : IHighlightedInlines
{
    /// <summary>
    /// Made once and shared, because many controls can use one brush at the same time, unlike the
    /// controls themselves.
    /// </summary>
    private static readonly IBrush ServerBadgeBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x6F, 0xD9));
    private static readonly IBrush LocalBadgeBrush = new SolidColorBrush(Color.FromRgb(0x2E, 0x8B, 0x57));

    public FilteredGospelSong(GospelSong song)
    {
        Song = song;
    }

    public Inline[] HighlightedInlines => GetHighlightedInlines();

    public GospelSong Song { get; }

    /// <summary>
    /// Number, title and source badge. Builds new controls on every read, since an Avalonia
    /// control can have only one parent.
    /// </summary>
    protected virtual Inline[] GetHighlightedInlines()
    {
        // A fixed width of 50 with right alignment keeps numbers in one column across rows, so 7
        // and 123 end at the same edge.
        var numberTextBlock = new TextBlock
        {
            Text = $"{Song.Number}",
            Width = 50,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Right,
            Margin = Thickness.Parse("0,0,10,0")
        };

        // Every inline is centered on the baseline, so the embedded controls and the title text
        // share one vertical center.
        return
        [
            new InlineUIContainer(numberTextBlock) { BaselineAlignment = BaselineAlignment.Center },
            new Run(Song.Title) { BaselineAlignment = BaselineAlignment.Center },
            BuildSourceBadgeInline(Song.Source),
        ];
    }

    /// <summary>
    /// A small "서버" or "로컬" badge telling where the song comes from.
    /// </summary>
    protected static Inline BuildSourceBadgeInline(GospelSource source)
    {
        // Any source other than Server gets the local color and label.
        var badge = new Border
        {
            Margin = Thickness.Parse("8,0,0,0"),
            Padding = Thickness.Parse("6,1"),
            CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Center,
            Background = source == GospelSource.Server ? ServerBadgeBrush : LocalBadgeBrush,
            Child = new TextBlock
            {
                Text = source == GospelSource.Server ? "서버" : "로컬",
                FontSize = 11,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            }
        };

        return new InlineUIContainer(badge) { BaselineAlignment = BaselineAlignment.Center };
    }
}
