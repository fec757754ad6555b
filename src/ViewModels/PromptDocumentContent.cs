using System;
using System.Collections.Generic;
using System.Linq;
using EvriTro.Models;

namespace EvriTro.ViewModels;

/// <summary>
/// 화면에 표시되는 본문 모델의 공통 베이스.
/// 모드별 구체 모델은 <see cref="BiblePromptDocumentContent"/>,
/// <see cref="NewSongDocumentContent"/>, <see cref="HymnSongDocumentContent"/> 참조.
/// 확장하려면 새 모드는 이 클래스를 상속.
/// </summary>
public abstract record PromptDocumentContent
{
    public abstract PromptMode Mode { get; }
    public abstract string Title { get; }
    public abstract string Description { get; }

    public virtual string BuildDescription() => string.Empty;
}

/// <summary>
/// 성경 본문 내 단락 하나 (헤더 + 절 묶음 + 그 범위 라벨).
/// </summary>
public sealed record BiblePromptSegment(
    string Header,
    IReadOnlyList<Bible> Verses,
    string RangeLabel);

/// <summary>
/// 성경 모드 본문 모델. 같은 권·장의 연속된 절을 단락 하나로 묶음.
/// </summary>
public sealed record BiblePromptDocumentContent(IReadOnlyList<Bible> Verses) : PromptDocumentContent
{
    public override PromptMode Mode => PromptMode.Bible;

    /// <summary>
    /// Throws rather than returning null when no verse is attached.
    /// </summary>
    public Bible Primary =>
        Verses.Count > 0 ? Verses[0] : throw new InvalidOperationException("No bible verse is attached to the prompt document.");

    public override string Title =>
        Verses.Count > 0 ? Verses[0].Title : throw new InvalidOperationException("No bible verse is attached to the prompt document.");

    public override string Description =>
        Verses.Count > 0 ? Verses[0].Text : throw new InvalidOperationException("No bible verse is attached to the prompt document.");

    /// <summary>묶어 만든 의미 단위.</summary>
    public IReadOnlyList<BiblePromptSegment> Segments => _segments ??= BuildSegments();
    /// <summary>
    /// Built lazily on first access and cached. A copy (a with-expression) starts without it, and
    /// equality leaves it out.
    /// </summary>
    private IReadOnlyList<BiblePromptSegment>? _segments;

    private BiblePromptDocumentContent(BiblePromptDocumentContent original) : base(original) => Verses = original.Verses;

    public bool Equals(BiblePromptDocumentContent? other) =>
        ReferenceEquals(this, other) || other is not null && base.Equals(other) && Equals(Verses, other.Verses);

    public override int GetHashCode() => HashCode.Combine(base.GetHashCode(), Verses);

    public override string BuildDescription() => string.Join("\n\n", Verses.Select(v => v.ToString()));

    private IReadOnlyList<BiblePromptSegment> BuildSegments()
    {
        var result = new List<BiblePromptSegment>();
        if (Verses.Count == 0) return result;

        var i = 0;
        while (i < Verses.Count)
        {
            var first = Verses[i];
            var group = new List<Bible> { first };
            i++;
            // Only adjacent verses of the same book and chapter are grouped. If verses 3, 5 and 9
            // of one chapter arrive in a row, they form one segment labelled "3~9절". If the same
            // chapter appears again after another chapter, it becomes a new segment.
            while (i < Verses.Count
                   && Verses[i].Book == first.Book
                   && Verses[i].Chapter == first.Chapter)
            {
                group.Add(Verses[i]);
                i++;
            }
            var last = group[^1];
            var rangeLabel = BuildRangeLabel(first, last);
            // The header repeats the book and chapter before the label, e.g. "<book> 3장 16~18절".
            var header = $"{first.Book.ToKorean()} {first.Chapter}장 {rangeLabel}";
            result.Add(new BiblePromptSegment(header, group, rangeLabel));
        }
        return result;
    }

    private static string BuildRangeLabel(Bible first, Bible last)
    {
        if (first.Chapter != last.Chapter)
            return $"{first.Chapter}:{first.Verse}~{last.Chapter}:{last.Verse}";
        // For example, verses 16 to 18 give "16~18절", and verse 16 alone gives "16절".
        if (first.Verse != last.Verse)
            return $"{first.Verse}~{last.Verse}절";
        return $"{first.Verse}절";
    }
}

/// <summary>
/// 기존 찬송 모드 본문 모델. 곡 메타 + 검색된 verses를 함께 보관.
/// </summary>
public abstract record SongPromptDocumentContent(Song Song, IReadOnlyList<VerseRecord> Verses)
    : PromptDocumentContent
{
    public override string Title => Song.TitleWithNumber;

    public override string Description =>
        Verses.Count > 0 ? Verses[0].Text : throw new InvalidOperationException("No hymn verse is attached to the prompt document.");

    public override string BuildDescription() =>
        string.Join("\n\n", Verses.Select(v => $"{v.Verse} {v.Text}"));
}

/// <summary>
/// NEW 찬송 모드 — 절마다 나뉜 sub_verse를 하나씩 넘겨 보여주는 모드.
/// </summary>
public sealed record NewSongDocumentContent : PromptDocumentContent
{
    public NewSongDocumentContent(Song song, IReadOnlyList<VerseRecord> verses, int currentSubIndex = 0)
    {
        Song = song;
        Verses = verses;
        CurrentSubIndex = currentSubIndex;
        SubVerses = BuildSubVerses(song, verses);
    }

    public override PromptMode Mode => PromptMode.NewSong;

    public Song Song { get; }

    public IReadOnlyList<VerseRecord> Verses { get; }

    /// <summary>곡의 모든 sub_verses (본문 평탄화).</summary>
    public IReadOnlyList<SubVerseRecord> SubVerses { get; }

    /// <summary>
    /// An init or with-expression can set an index outside SubVerses. CurrentSubVerse then returns
    /// null, and Description falls back to the first verse.
    /// </summary>
    public int CurrentSubIndex { get; init; }

    private static IReadOnlyList<SubVerseRecord> BuildSubVerses(Song song, IReadOnlyList<VerseRecord> verses)
    {
        var list = new List<SubVerseRecord>();
        foreach (var v in verses)
        {
            // Sub-verses follow the order of Verses rather than the song's own verse order.
            var subs = song.GetSubVersesFor(v.Verse);
            list.AddRange(subs);
        }
        return list;
    }

    public override string Title => Song.TitleWithNumber;

    /// <summary>현재 sub 본문 (fallback 용).</summary>
    public override string Description => CurrentSubVerse?.Text ?? (Verses.Count > 0 ? Verses[0].Text : string.Empty);

    public override string BuildDescription() =>
        string.Join("\n\n", Verses.Select(v => $"{v.Verse} {v.Text}"));

    /// <summary>현재 화면에 보여줄 sub_verse (index 기반).</summary>
    public SubVerseRecord? CurrentSubVerse
    {
        get
        {
            if (CurrentSubIndex < 0 || CurrentSubIndex >= SubVerses.Count) return null;
            return SubVerses[CurrentSubIndex];
        }
    }

    public int TotalSubVerses => SubVerses.Count;
    /// <summary>
    /// With no sub-verses, Count - 1 is -1, so this is false.
    /// </summary>
    public bool HasNextSubVerse => CurrentSubIndex < SubVerses.Count - 1;
    public bool HasPrevSubVerse => CurrentSubIndex > 0;

    /// <summary>"(2/3)" 표식. 단일이면 빈 문자열.</summary>
    public string SubVerseIndicator =>
        TotalSubVerses <= 1 ? string.Empty : $"({CurrentSubIndex + 1}/{TotalSubVerses})";

    /// <summary>
    /// With 3 sub-verses, 5 clamps to 2 and -1 clamps to 0. With none, every index becomes 0.
    /// </summary>
    public NewSongDocumentContent WithSubIndex(int newIndex) =>
        new NewSongDocumentContent(Song, Verses, Math.Clamp(newIndex, 0, Math.Max(0, SubVerses.Count - 1)));
}
