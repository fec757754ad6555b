/*
 * Builds value-equality keys that identify what a prompt document shows: Bible verses, or a hymn,
 * new song or gospel song. Each content type maps to one key kind. Several Bible verses become one
 * passage key that compares by its sorted verses. Hymn and new-song selections can carry verse
 * numbers that are parsed from verse labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvriTro.Models;

namespace EvriTro.ViewModels;

public sealed record BiblePassageKey : IPromptKey
{
    public BiblePassageKey(IEnumerable<BibleVerseKey> verses)
    {
        // Sorting here lets verses given in any order, such as 3:16 then 3:15, compare and hash
        // alike.
        Verses = verses.OrderBy(v => v.Book).ThenBy(v => v.Chapter).ThenBy(v => v.Verse).ToArray();
    }

    public IReadOnlyList<BibleVerseKey> Verses { get; init; } = Array.Empty<BibleVerseKey>();

    /// <summary>
    /// SequenceEqual compares element values in order, so equality depends on the sorted order set
    /// by the constructor.
    /// </summary>
    public bool Equals(BiblePassageKey? other)
    {
        if (ReferenceEquals(this, other)) return true;
        return other is not null && Verses.SequenceEqual(other.Verses);
    }

    /// <summary>
    /// Adds each verse in stored order, so equal passages give equal hashes.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var verse in Verses)
        {
            hash.Add(verse);
        }

        return hash.ToHashCode();
    }
}

public static class PromptDocumentKeyFactory
{
    /// <summary>
    /// Content of any other type yields null.
    /// </summary>
    public static IPromptKey? FromContent(PromptDocumentContent content) => content switch
    {
        BiblePromptDocumentContent b => FromBibleVerses(b.Verses),
        HymnSongDocumentContent h => new HymnKey(h.Song.Number),
        NewSongDocumentContent n => new NewSongKey(n.Song.Number),
        GospelSongPromptDocumentContent g => new GospelSongKey(g.Song.Uuid),
        _ => null,
    };

    public static IPromptKey? FromBibleVerses(IEnumerable<Bible>? verses)
    {
        if (verses is null) return null;
        var keys = verses.Select(v => new BibleVerseKey(v.Book, v.Chapter, v.Verse)).ToList();
        // Zero verses give no key, one gives a bare verse key, and more give a passage key.
        return keys.Count switch
        {
            0 => null,
            1 => keys[0],
            _ => new BiblePassageKey(keys),
        };
    }

    public static IPromptKey? FromHymnSelection(Song? song, IEnumerable<VerseRecord>? verses, bool includeVerses = false)
    {
        if (song is null) return null;
        if (!includeVerses) return new HymnKey(song.Number);
        // Entries that parse to zero or less are dropped, and an empty result falls back to the
        // whole-song key.
        var selected = verses?.Select(ParseVerseNumber).Where(v => v > 0).ToList() ?? new List<int>();
        return selected.Count == 0 ? new HymnKey(song.Number) : new HymnVersesKey(song.Number, selected);
    }

    public static IPromptKey? FromNewSongSelection(Song? song, IEnumerable<VerseRecord>? verses, bool includeVerses = false)
    {
        if (song is null) return null;
        if (!includeVerses) return new NewSongKey(song.Number);
        var selected = verses?.Select(ParseVerseNumber).Where(v => v > 0).ToList() ?? new List<int>();
        return selected.Count == 0 ? new NewSongKey(song.Number) : new NewSongVersesKey(new HymnVersesKey(song.Number, selected));
    }

    private static int ParseVerseNumber(VerseRecord verse)
    {
        if (verse is null || string.IsNullOrWhiteSpace(verse.Verse))
        {
            return -1;
        }

        // Keeps only digits, so "v12" gives 12. A label with no digits leaves an empty string that
        // fails to parse and gives -1.
        var digits = new string(verse.Verse.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out var value) ? value : -1;
    }
}
