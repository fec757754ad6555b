/*
 * Identifies a single verse by book, chapter and verse as an immutable prompt key.
 */
using EvriTro.Models;

namespace EvriTro.ViewModels;

public readonly struct BibleVerseKey : IPromptKey
{
    public BibleVerseKey(Book book, int chapter, int verse)
    {
        Book = book;
        Chapter = chapter;
        Verse = verse;
    }

    public Book Book { get; init; }
    public int Chapter { get; init; }
    public int Verse { get; init; }
}
