using EvriTro.Models;

namespace EvriTro.ViewModels;

/// <summary>
/// Init setters are still filled when JSON is read; a default key has chapter 0.
/// </summary>
public readonly struct BibleVerseKey
{
    public Book Book { get; init; }
    public int Chapter { get; init; }
    public int Verse { get; init; }
}
