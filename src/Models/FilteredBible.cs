using Avalonia.Controls.Documents;
using Avalonia.Media;

namespace EvriTro.Models;

/// <summary>
/// A search result line for a verse: a copy of the verse that draws its reference in bold before
/// the text.
/// </summary>
public class FilteredBible : Bible, IHighlightedInlines
{
    public FilteredBible(Bible bible)
    {
        Book = bible.Book;
        Chapter = bible.Chapter;
        Verse = bible.Verse;
        Text = bible.Text;
    }

    public Inline[] HighlightedInlines => GetHighlightedInlines();

    /// <summary>
    /// Builds new runs on every read, since an inline can belong to one TextBlock only.
    /// </summary>
    protected virtual Inline[] GetHighlightedInlines() =>
    [
        new Run(ToVerseString()) { FontWeight = FontWeight.Bold },
        new Run(Text),
    ];
}
