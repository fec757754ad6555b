/*
 * Models a numbered song read from SQLite. Song wraps a SongRecord keyed by Number and holds its
 * verse and sub-verse rows in lists that start empty. The first-verse helpers choose the verse
 * labelled "1절", or else the first verse in list order. Sub-verses of a verse come back sorted by
 * SubIndex.
 */
using ReactiveUI;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations.Schema;
using TableAttribute = SQLite.TableAttribute;

namespace EvriTro.Models;

public class Song
{
    public SongRecord Record { get; }

    public int Number => Record.Number;
    public string Title => Record.Title;
    public string TitleWithNumber => $"{Number}. {Title}";
    public bool FinalAmen => Record.FinalAmen;

    public List<VerseRecord> Verses { get; } = new();
    public List<SubVerseRecord> SubVerses { get; } = new();

    public Song(SongRecord record)
    {
        Record = record;
    }

    public IReadOnlyList<VerseRecord> GetFirstVerse()
    {
        var verse = Verses.FirstOrDefault(v => v.Verse == "1절")
            ?? Verses.FirstOrDefault();

        return verse is null ? Array.Empty<VerseRecord>() : [verse];
    }

    public IReadOnlyList<SubVerseRecord> GetSubVersesFor(string verse)
    {
        // Sorted by SubIndex rather than list order: sub-verses stored with indexes 2, 0, 1 come
        // back as 0, 1, 2.
        return SubVerses
            .Where(sv => sv.Verse == verse)
            .OrderBy(sv => sv.SubIndex)
            .ToList();
    }

    public IReadOnlyList<SubVerseRecord> GetFirstSubVerse()
    {
        var firstVerse = Verses.FirstOrDefault(v => v.Verse == "1절")?.Verse
            ?? Verses.FirstOrDefault()?.Verse;
        if (firstVerse is null) return Array.Empty<SubVerseRecord>();
        var subs = GetSubVersesFor(firstVerse);
        // With verses labelled "후렴" then "1절", the chosen verse is "1절", and only its sub-verse
        // with the lowest SubIndex is returned.
        return subs.Count > 0 ? [subs[0]] : Array.Empty<SubVerseRecord>();
    }
}

/// <summary>
/// Table resolves to SQLite's attribute through the alias, since DataAnnotations.Schema also
/// defines a TableAttribute.
/// </summary>
[Table("Song")]
public class SongRecord
{
    [PrimaryKey]
    public int Number { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool FinalAmen { get; set; }
}

[Table("Verse")]
public class VerseRecord
{
    /// <summary>
    /// ForeignKey here comes from DataAnnotations; the table's actual keys are written in the
    /// SqlCreateTable DDL.
    /// </summary>
    [ForeignKey("Song.Number")]
    public int SongNumber { get; set; }
    public string Verse { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    [Ignore]
    public bool IsChorus => Verse.Contains("후렴", StringComparison.OrdinalIgnoreCase);

    public static string SqlCreateTable => """

		CREATE TABLE IF NOT EXISTS Verse (
			SongNumber INTEGER NOT NULL,
			Verse TEXT NOT NULL,
			Text TEXT NOT NULL,
			PRIMARY KEY (SongNumber, Verse),
			FOREIGN KEY (SongNumber) REFERENCES Song(Number)
		)

""";
}

[Table("SubVerse")]
public class SubVerseRecord
{
    [ForeignKey("Song.Number")]
    public int SongNumber { get; set; }
    public string Verse { get; set; } = string.Empty;
    public int SubIndex { get; set; }
    public string Text { get; set; } = string.Empty;
    [Ignore]
    public bool IsChorus => Verse.Contains("후렴", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The key (SongNumber, Verse, SubIndex) lets one verse hold several ordered sub-verse texts.
    /// </summary>
    public static string SqlCreateTable => """

		CREATE TABLE IF NOT EXISTS SubVerse (
			SongNumber INTEGER NOT NULL,
			Verse TEXT NOT NULL,
			SubIndex INTEGER NOT NULL,
			Text TEXT NOT NULL,
			PRIMARY KEY (SongNumber, Verse, SubIndex),
			FOREIGN KEY (SongNumber) REFERENCES Song(Number)
		)

""";
}
