using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvriTro.Models;
using Serilog;
using SQLite;

namespace EvriTro.Services;

/// <summary>
/// The user's own gospel songs in gospel-local.db in the app-data folder, and the read-only
/// server list in res/gospel.db. Both use the Song/Verse/SubVerse schema of GospelSong.cs.
/// </summary>
public static class GospelLocalDb
{
    internal const string FileName = "gospel-local.db";

    /// <summary>
    /// Lines per sub-verse, the same split SongExtension.EnsureSubVerseTable gives new songs.
    /// </summary>
    private const int MaxLinesPerSubVerse = 4;

    public static string DatabasePath => Path.Combine(Utility.GetApplicationDataPath(), FileName);

    private static SQLiteConnection Open()
    {
        var db = new SQLiteConnection(DatabasePath);
        try
        {
            db.CreateTable<GospelSongRecord>();
            db.Execute(GospelVerseRecord.SqlCreateTable);
            db.Execute(GospelSubVerseRecord.SqlCreateTable);
            return db;
        }
        catch
        {
            db.Dispose();
            throw;
        }
    }

    /// <summary>One more than the highest local song number; 1 when there is none (or no database).</summary>
    public static int NextNumber()
    {
        try
        {
            using var db = Open();
            return db.ExecuteScalar<int>("SELECT COALESCE(MAX(Number), 0) FROM Song") + 1;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to read the next local gospel number");
            return 1;
        }
    }

    /// <summary>All local songs (Source Local) in <see cref="GospelMerge.InvariantOrder"/>; empty when unreadable.</summary>
    public static List<GospelSong> LoadAll()
    {
        try
        {
            using var db = Open();
            return Read(db, GospelSource.Local);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load local gospel songs from {Path}", DatabasePath);
            return new List<GospelSong>();
        }
    }

    /// <summary>
    /// Saves the song with its verses, replacing what was stored under its uuid, and splits the
    /// verses into sub-verses (also set on the song). False when the save failed; nothing is
    /// changed then.
    /// </summary>
    public static bool Upsert(GospelSong song)
    {
        ArgumentNullException.ThrowIfNull(song);
        var uuid = song.Uuid;
        if (string.IsNullOrEmpty(uuid)) return false;

        foreach (var verse in song.Verses) verse.SongUuid = uuid;
        var subVerses = Split(uuid, song.Verses);
        try
        {
            using var db = Open();
            db.RunInTransaction(() =>
            {
                db.InsertOrReplace(song.Record);
                db.Execute("DELETE FROM SubVerse WHERE SongUuid = ?", uuid);
                db.Execute("DELETE FROM Verse WHERE SongUuid = ?", uuid);
                foreach (var verse in song.Verses) db.Insert(verse);
                foreach (var sub in subVerses) db.Insert(sub);
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to save local gospel song {Uuid}", uuid);
            return false;
        }

        song.SubVerses.Clear();
        song.SubVerses.AddRange(subVerses);
        return true;
    }

    /// <summary>Deletes the song and its verses. False when it was not stored or the delete failed.</summary>
    public static bool Delete(string uuid)
    {
        if (string.IsNullOrEmpty(uuid)) return false;
        try
        {
            using var db = Open();
            var deleted = 0;
            db.RunInTransaction(() =>
            {
                db.Execute("DELETE FROM SubVerse WHERE SongUuid = ?", uuid);
                db.Execute("DELETE FROM Verse WHERE SongUuid = ?", uuid);
                deleted = db.Execute("DELETE FROM Song WHERE Uuid = ?", uuid);
            });
            return deleted > 0;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to delete local gospel song {Uuid}", uuid);
            return false;
        }
    }

    /// <summary>
    /// The server's songs (Source Server) from gospel.db, opened read-only so the file keeps the
    /// hash the update check compares. Songs without stored sub-verses are split in memory.
    /// </summary>
    public static (List<GospelSong> Songs, GospelDbLoadStatus Status) LoadServerSongs(string? path = null)
    {
        path ??= ResourcePaths.GospelDb;
        if (!File.Exists(path))
        {
            Log.Information("Gospel database {Path} is missing", path);
            return (new List<GospelSong>(), GospelDbLoadStatus.Missing);
        }
        try
        {
            using var db = new SQLiteConnection(new SQLiteConnectionString(path, SQLiteOpenFlags.ReadOnly, true));
            return (Read(db, GospelSource.Server), GospelDbLoadStatus.Loaded);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to load gospel database {Path}", path);
            return (new List<GospelSong>(), GospelDbLoadStatus.Failed);
        }
    }

    private static List<GospelSong> Read(SQLiteConnection db, GospelSource source)
    {
        var songs = new Dictionary<string, GospelSong>(StringComparer.Ordinal);
        foreach (var record in db.Table<GospelSongRecord>())
            songs[record.Uuid] = new GospelSong(record) { Source = source };

        foreach (var verse in db.Table<GospelVerseRecord>())
        {
            if (songs.TryGetValue(verse.SongUuid, out var song)) song.Verses.Add(verse);
            else Log.Warning("Gospel song not found for verse: {Uuid}", verse.SongUuid);
        }

        var hasSubVerseTable = db.ExecuteScalar<int>(
            "SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=?", "SubVerse") > 0;
        if (hasSubVerseTable)
        {
            foreach (var sub in db.Table<GospelSubVerseRecord>().OrderBy(s => s.SubIndex))
            {
                if (songs.TryGetValue(sub.SongUuid, out var song)) song.SubVerses.Add(sub);
            }
        }

        foreach (var song in songs.Values.Where(s => s.SubVerses.Count == 0 && s.Verses.Count > 0))
            song.SubVerses.AddRange(Split(song.Uuid, song.Verses));

        var list = songs.Values.ToList();
        list.Sort(GospelMerge.InvariantOrder);
        return list;
    }

    /// <summary>
    /// Each verse becomes sub-verses of up to <see cref="MaxLinesPerSubVerse"/> lines, SubIndex
    /// 0, 1, …; an empty verse still gives one empty sub-verse.
    /// </summary>
    private static List<GospelSubVerseRecord> Split(string uuid, IEnumerable<GospelVerseRecord> verses)
    {
        var result = new List<GospelSubVerseRecord>();
        foreach (var verse in verses)
        {
            var lines = verse.Text.Replace("\r\n", "\n").Split('\n');
            var subIndex = 0;
            for (var i = 0; i < lines.Length; i += MaxLinesPerSubVerse)
            {
                result.Add(new GospelSubVerseRecord
                {
                    SongUuid = uuid,
                    Verse = verse.Verse,
                    SubIndex = subIndex++,
                    Text = string.Join("\n", lines.Skip(i).Take(MaxLinesPerSubVerse)),
                });
            }
        }
        return result;
    }
}
