using SQLite;

namespace EvriTro.Models;

/// <summary>
/// One verse of krv.db. Book is stored as its number, so sorting by it gives canonical order.
/// </summary>
[Table("Bible")]
public class Bible
{
    public Book Book { get; set; }
    public int Chapter { get; set; }
    public int Verse { get; set; }
    public string Text { get; set; } = string.Empty;

    /// <summary>"창세기 1장 1절"</summary>
    [Ignore]
    public string Title => $"{Book.ToKorean()} {Chapter}장 {Verse}절";

    /// <summary>
    /// "창세기 1:1 " — ends with a space so the verse text can follow it directly.
    /// </summary>
    public string ToVerseString() => $"{Book.ToKorean()} {Chapter}:{Verse} ";

    /// <summary>"창세기 1:1 태초에 …"</summary>
    public override string ToString() => ToVerseString() + Text;
}
