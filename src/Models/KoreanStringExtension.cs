using System.Linq;

namespace EvriTro.Models;

public static class KoreanStringExtension
{
    /// <summary>
    /// The 19 initial consonants (Hangul compatibility jamo) in the order of precomposed syllables.
    /// </summary>
    private const string InitialConsonants = "ㄱㄲㄴㄷㄸㄹㅁㅂㅃㅅㅆㅇㅈㅉㅊㅋㅌㅍㅎ";

    private const char FirstSyllable = '\uAC00';
    private const char LastSyllable = '\uD7A3';
    /// <summary>Syllables per initial consonant: 21 vowels × 28 finals.</summary>
    private const int SyllablesPerInitial = 21 * 28;

    /// <summary>
    /// True when the text is not empty and every character is an initial consonant (ㄱ..ㅎ), as in
    /// "ㅊㅅㄱ". Empty text is not an initial string.
    /// </summary>
    public static bool IsInitialString(this string text) =>
        !string.IsNullOrEmpty(text) && text.All(c => InitialConsonants.Contains(c));

    /// <summary>
    /// Replaces each precomposed Hangul syllable by its initial consonant ("창세기" → "ㅊㅅㄱ");
    /// other characters are kept.
    /// </summary>
    public static string ToInitialString(this string text) =>
        new(text.Select(c => c is >= FirstSyllable and <= LastSyllable
            ? InitialConsonants[(c - FirstSyllable) / SyllablesPerInitial]
            : c).ToArray());
}
