/*
 * Three explicit steps; None is zero, so default(VerseStep) yields None.
 */
namespace EvriTro.ViewModels;

public enum VerseStep
{
    None = 0,
    SubVerse = 1,
    Verse = 2,
}
