using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriTro.Models;

/// <summary>
/// The 66 books in canonical order. Stored as numbers in krv.db and in saved documents, so the
/// order and values must not change.
/// </summary>
public enum Book
{
    Genesis = 1,
    Exodus,
    Leviticus,
    Numbers,
    Deuteronomy,
    Joshua,
    Judges,
    Ruth,
    FirstSamuel,
    SecondSamuel,
    FirstKings,
    SecondKings,
    FirstChronicles,
    SecondChronicles,
    Ezra,
    Nehemiah,
    Esther,
    Job,
    Psalms,
    Proverbs,
    Ecclesiastes,
    SongOfSongs,
    Isaiah,
    Jeremiah,
    Lamentations,
    Ezekiel,
    Daniel,
    Hosea,
    Joel,
    Amos,
    Obadiah,
    Jonah,
    Micah,
    Nahum,
    Habakkuk,
    Zephaniah,
    Haggai,
    Zechariah,
    Malachi,
    Matthew,
    Mark,
    Luke,
    John,
    Acts,
    Romans,
    FirstCorinthians,
    SecondCorinthians,
    Galatians,
    Ephesians,
    Philippians,
    Colossians,
    FirstThessalonians,
    SecondThessalonians,
    FirstTimothy,
    SecondTimothy,
    Titus,
    Philemon,
    Hebrews,
    James,
    FirstPeter,
    SecondPeter,
    FirstJohn,
    SecondJohn,
    ThirdJohn,
    Jude,
    Revelation
}

public static class BookExtension
{
    /// <summary>
    /// Full name (개역한글) and usual abbreviation of each book, in enum order.
    /// </summary>
    private static readonly (Book Book, string Name, string Abbreviation)[] Names =
    [
        (Book.Genesis, "창세기", "창"),
        (Book.Exodus, "출애굽기", "출"),
        (Book.Leviticus, "레위기", "레"),
        (Book.Numbers, "민수기", "민"),
        (Book.Deuteronomy, "신명기", "신"),
        (Book.Joshua, "여호수아", "수"),
        (Book.Judges, "사사기", "삿"),
        (Book.Ruth, "룻기", "룻"),
        (Book.FirstSamuel, "사무엘상", "삼상"),
        (Book.SecondSamuel, "사무엘하", "삼하"),
        (Book.FirstKings, "열왕기상", "왕상"),
        (Book.SecondKings, "열왕기하", "왕하"),
        (Book.FirstChronicles, "역대상", "대상"),
        (Book.SecondChronicles, "역대하", "대하"),
        (Book.Ezra, "에스라", "스"),
        (Book.Nehemiah, "느헤미야", "느"),
        (Book.Esther, "에스더", "에"),
        (Book.Job, "욥기", "욥"),
        (Book.Psalms, "시편", "시"),
        (Book.Proverbs, "잠언", "잠"),
        (Book.Ecclesiastes, "전도서", "전"),
        (Book.SongOfSongs, "아가", "아"),
        (Book.Isaiah, "이사야", "사"),
        (Book.Jeremiah, "예레미야", "렘"),
        (Book.Lamentations, "예레미야애가", "애"),
        (Book.Ezekiel, "에스겔", "겔"),
        (Book.Daniel, "다니엘", "단"),
        (Book.Hosea, "호세아", "호"),
        (Book.Joel, "요엘", "욜"),
        (Book.Amos, "아모스", "암"),
        (Book.Obadiah, "오바댜", "옵"),
        (Book.Jonah, "요나", "욘"),
        (Book.Micah, "미가", "미"),
        (Book.Nahum, "나훔", "나"),
        (Book.Habakkuk, "하박국", "합"),
        (Book.Zephaniah, "스바냐", "습"),
        (Book.Haggai, "학개", "학"),
        (Book.Zechariah, "스가랴", "슥"),
        (Book.Malachi, "말라기", "말"),
        (Book.Matthew, "마태복음", "마"),
        (Book.Mark, "마가복음", "막"),
        (Book.Luke, "누가복음", "눅"),
        (Book.John, "요한복음", "요"),
        (Book.Acts, "사도행전", "행"),
        (Book.Romans, "로마서", "롬"),
        (Book.FirstCorinthians, "고린도전서", "고전"),
        (Book.SecondCorinthians, "고린도후서", "고후"),
        (Book.Galatians, "갈라디아서", "갈"),
        (Book.Ephesians, "에베소서", "엡"),
        (Book.Philippians, "빌립보서", "빌"),
        (Book.Colossians, "골로새서", "골"),
        (Book.FirstThessalonians, "데살로니가전서", "살전"),
        (Book.SecondThessalonians, "데살로니가후서", "살후"),
        (Book.FirstTimothy, "디모데전서", "딤전"),
        (Book.SecondTimothy, "디모데후서", "딤후"),
        (Book.Titus, "디도서", "딛"),
        (Book.Philemon, "빌레몬서", "몬"),
        (Book.Hebrews, "히브리서", "히"),
        (Book.James, "야고보서", "약"),
        (Book.FirstPeter, "베드로전서", "벧전"),
        (Book.SecondPeter, "베드로후서", "벧후"),
        (Book.FirstJohn, "요한일서", "요일"),
        (Book.SecondJohn, "요한이서", "요이"),
        (Book.ThirdJohn, "요한삼서", "요삼"),
        (Book.Jude, "유다서", "유"),
        (Book.Revelation, "요한계시록", "계"),
    ];

    /// <summary>
    /// Other names in common use ("계시록" appears in the guide).
    /// </summary>
    private static readonly (string Name, Book Book)[] Aliases =
    [
        ("계시록", Book.Revelation),
    ];

    private static readonly Dictionary<string, Book> ByKoreanName = BuildLookup();

    private static readonly Dictionary<Book, string> KoreanNames =
        Names.ToDictionary(n => n.Book, n => n.Name);

    /// <summary>
    /// Initial consonants of each full name ("ㅊㅅㄱ" for 창세기) with the books that share them;
    /// 요한일서 and 요한이서 both give "ㅇㅎㅇㅅ".
    /// </summary>
    public static IReadOnlyDictionary<string, IEnumerable<Book>> BookNameInitials { get; } =
        Names.GroupBy(n => KoreanStringExtension.ToInitialString(n.Name))
            .ToDictionary(g => g.Key, g => (IEnumerable<Book>)g.Select(n => n.Book).ToArray());

    private static Dictionary<string, Book> BuildLookup()
    {
        var lookup = new Dictionary<string, Book>(StringComparer.Ordinal);
        foreach (var (book, name, abbreviation) in Names)
        {
            lookup[name] = book;
            lookup[abbreviation] = book;
        }

        foreach (var (name, book) in Aliases)
        {
            lookup.TryAdd(name, book);
        }

        return lookup;
    }

    /// <summary>
    /// Maps a full Korean name or an abbreviation ("창세기", "창", "요일") to its book. Surrounding
    /// whitespace is ignored; any other name throws <see cref="ArgumentException"/>.
    /// </summary>
    public static Book FromKorean(this string name)
    {
        if (name is not null && ByKoreanName.TryGetValue(name.Trim(), out var book))
        {
            return book;
        }

        throw new ArgumentException($"Unknown book name: '{name}'", nameof(name));
    }

    /// <summary>
    /// Full Korean name; a value outside the 66 books gives its number.
    /// </summary>
    public static string ToKorean(this Book book) =>
        KoreanNames.TryGetValue(book, out var name) ? name : ((int)book).ToString();
}
