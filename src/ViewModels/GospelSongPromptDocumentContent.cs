using System;
using System.Collections.Generic;
using System.Linq;
using EvriTro.Models;

namespace EvriTro.ViewModels;

/// <summary>
/// Gospel-song mode: like <see cref="NewSongDocumentContent"/>, the sub-verses of the chosen
/// verses are shown one at a time.
/// </summary>
public sealed record GospelSongPromptDocumentContent : PromptDocumentContent
{
    public GospelSongPromptDocumentContent(GospelSong song, List<GospelVerseRecord> verses, int currentSubIndex)
    {
        Song = song;
        Verses = verses;
        CurrentSubIndex = currentSubIndex;
        SubVerses = verses.SelectMany(v => song.GetSubVersesFor(v.Verse)).ToList();
    }

    public override PromptMode Mode => PromptMode.GospelSong;

    public GospelSong Song { get; }

    public IReadOnlyList<GospelVerseRecord> Verses { get; }

    public IReadOnlyList<GospelSubVerseRecord> SubVerses { get; }

    public int CurrentSubIndex { get; }

    public override string Title => Song.TitleWithNumber;

    public override string Description => CurrentSubVerse?.Text ?? (Verses.Count > 0 ? Verses[0].Text : string.Empty);

    public override string BuildDescription() =>
        string.Join("\n\n", Verses.Select(v => $"{v.Verse} {v.Text}"));

    public GospelSubVerseRecord? CurrentSubVerse =>
        CurrentSubIndex >= 0 && CurrentSubIndex < SubVerses.Count ? SubVerses[CurrentSubIndex] : null;

    /// <summary>"(2/3)"; empty with one sub-verse or none.</summary>
    public string SubVerseIndicator =>
        SubVerses.Count <= 1 ? string.Empty : $"({CurrentSubIndex + 1}/{SubVerses.Count})";
}

/// <summary>Memo mode: free text typed in the memo tab.</summary>
public sealed record MemoPromptDocumentContent(string Text) : PromptDocumentContent
{
    public override PromptMode Mode => PromptMode.Memo;

    /// <summary>The first non-empty line, or "새 메모" for an empty memo.</summary>
    public override string Title =>
        Text.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "새 메모";

    public override string Description => Text;

    public override string BuildDescription() => Text;
}
