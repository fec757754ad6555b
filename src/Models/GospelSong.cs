/*
 * Models a song that can be edited locally and sent to a server. GospelSong wraps a
 * GospelSongRecord row and holds its verse and sub-verse rows in lists that start empty. The
 * record's SyncStatus moves from "Local" to "Pending" through StampPendingRegistration, and to
 * "Merged" through StampMerged. The pending request id is stored as text and read back by
 * TryGetRequestId. The first-verse helpers choose the verse labelled "1절", or the first verse in
 * list order when no verse has that label.
 */
using EvriTro.ViewModels;
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvriTro.Models;

public class GospelSong
{
    public GospelSongRecord Record { get; }

    public string Uuid => Record.Uuid;
    public int Number => Record.Number;
    public string Title => Record.Title;
    public string TitleWithNumber => $"{Number}. {Title}";
    public string Category => Record.Category;
    public bool FinalAmen => Record.FinalAmen;

    public List<GospelVerseRecord> Verses { get; } = new();
    public List<GospelSubVerseRecord> SubVerses { get; } = new();

    public GospelSource Source { get; set; } = GospelSource.Local;

    /// <summary>
    /// A local copy of a server song (OriginUuid set) asks for an update of it; any other song asks
    /// to be created.
    /// </summary>
    public GospelChangeRequestType PendingRequestType =>
        string.IsNullOrEmpty(Record.OriginUuid) ? GospelChangeRequestType.Create : GospelChangeRequestType.Update;

    /// <summary>Reads back the request id that <see cref="StampPendingRegistration"/> stored as text.</summary>
    public bool TryGetRequestId(out int requestId) =>
        int.TryParse(Record.PendingRequestId, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out requestId);

    public GospelSong(GospelSongRecord record)
    {
        Record = record;
    }

    public IReadOnlyList<GospelVerseRecord> GetFirstVerse()
    {
        var verse = Verses.FirstOrDefault(v => v.Verse == "1절")
            ?? Verses.FirstOrDefault();

        return verse is null ? Array.Empty<GospelVerseRecord>() : [verse];
    }

    /// <summary>
    /// Stores requestId with ToString; TryGetRequestId parses with NumberStyles.None, which accepts
    /// digits only, so 42 reads back as 42 while a null or empty id gives false.
    /// </summary>
    public void StampPendingRegistration(int requestId, string consentUtcIso, string sourceAttribution)
    {
        Record.SyncStatus = "Pending";
        Record.PendingRequestId = requestId.ToString();
        Record.CopyrightConsentAt = consentUtcIso;
        Record.SourceAttribution = sourceAttribution;
    }

    public void StampMerged()
    {
        Record.SyncStatus = "Merged";
    }

    public IReadOnlyList<GospelSubVerseRecord> GetSubVersesFor(string verse)
    {
        // Matches the label exactly and keeps list order; an unknown label yields an empty list.
        return SubVerses.Where(sv => sv.Verse == verse).ToList();
    }

    public IReadOnlyList<GospelSubVerseRecord> GetFirstSubVerse()
    {
        var firstVerse = Verses.FirstOrDefault(v => v.Verse == "1절")?.Verse
            ?? Verses.FirstOrDefault()?.Verse;

        if (firstVerse is null) return Array.Empty<GospelSubVerseRecord>();

        var matches = GetSubVersesFor(firstVerse);
        // Returns at most one sub-verse, the first match in list order, so the result has zero or
        // one element.
        return matches.Count > 0 ? [matches[0]] : Array.Empty<GospelSubVerseRecord>();
    }
}

[Table("Song")]
public class GospelSongRecord
{
    [PrimaryKey]
    public string Uuid { get; set; } = string.Empty;
    public int Number { get; set; }
    public string Title { get; set; } = string.Empty;
    public string Category { get; set; }
    public string SyncStatus { get; set; } = "Local";
    public string UpdatedAt { get; set; } = string.Empty;

    public string SourceAttribution { get; set; }
    public bool FinalAmen { get; set; }
    /// <summary>
    /// Set on a local copy of a server song; PendingRequestType uses it to choose Update over
    /// Create.
    /// </summary>
    public string? OriginUuid { get; set; }

    public string? PendingRequestId { get; set; }
    public string? CopyrightConsentAt { get; set; }
}

[Table("Verse")]
public class GospelVerseRecord
{
    public string SongUuid { get; set; } = string.Empty;
    public string Verse { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Computed from the label and marked Ignore so SQLite maps no column for it.
    /// </summary>
    [Ignore]
    public bool IsChorus => Verse.Contains("후렴", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// DDL for a composite key of (SongUuid, Verse), which allows one text per verse label per
    /// song, plus a foreign key to Song.Uuid.
    /// </summary>
    public static string SqlCreateTable => """

		CREATE TABLE IF NOT EXISTS Verse (
			SongUuid TEXT NOT NULL,
			Verse TEXT NOT NULL,
			Text TEXT NOT NULL,
			PRIMARY KEY (SongUuid, Verse),
			FOREIGN KEY (SongUuid) REFERENCES Song(Uuid)
		)

""";
}

[Table("SubVerse")]
public class GospelSubVerseRecord
{
    public string SongUuid { get; set; } = string.Empty;
    public string Verse { get; set; } = string.Empty;
    public int SubIndex { get; set; }
    public string Text { get; set; } = string.Empty;

    [Ignore]
    public bool IsChorus => Verse.Contains("후렴", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Adds SubIndex to the key, so one verse label can hold several numbered sub-verse texts.
    /// </summary>
    public static string SqlCreateTable => """

		CREATE TABLE IF NOT EXISTS SubVerse (
			SongUuid TEXT NOT NULL,
			Verse TEXT NOT NULL,
			SubIndex INTEGER NOT NULL,
			Text TEXT NOT NULL,
			PRIMARY KEY (SongUuid, Verse, SubIndex),
			FOREIGN KEY (SongUuid) REFERENCES Song(Uuid)
		)

""";
}
