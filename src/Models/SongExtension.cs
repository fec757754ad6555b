/*
 * Builds and reads the SQLite song databases through sqlite-net extension methods. The two parsers
 * turn tab-separated lyric text files into SongRecord and VerseRecord rows. They keep the current
 * song and verse in locals, so a lyric line without a verse label is appended to the verse above
 * it. The loaders first rename old table and column names in place, then read every song into a
 * dictionary keyed by number and attach its verses. The new-song loader also fills the SubVerse
 * table on first use by splitting each verse into chunks, then attaches those rows too.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using EvriTro.Services;
using SQLite;

namespace EvriTro.Models;

public static class SongExtension
{
    /// <summary>
    /// Upper bound of lines in one sub-verse chunk; a 9-line verse becomes chunks of 4, 4 and 1
    /// lines.
    /// </summary>
    private const int MaxLinesPerSubVerse = 4;

    // DB의 sqlite_master를 직접 조회해서 hymn.db, newsong.db에 각각 Song/Verse/SubVerse 테이블이 있는지 확인 
    private static bool TableExists(SQLiteConnection db, string tableName) 
        => db.ExecuteScalar<int>("SELECT COUNT(*) FROM sqlite_master WHERE type='table' AND name=?", tableName) > 0;

    // 테이블에 특정 컬럼이 이미 존재하는지 확인
    private static bool ColumnExists(SQLiteConnection db, string tableName, string columnName)
    {
        string sql = "SELECT COUNT(*) FROM pragma_table_info(?) WHERE name=?";
        return db.ExecuteScalar<int>(sql, tableName, columnName) > 0;
    }

    // DB 스키마 마이그레이션
    // 이전에 Hymn/HymnVerse/NewSongSubVerse + HymnNumber 컬럼을 사용하던 기존 DB를 새 Song/Verse/SubVerse + SongNumber로 자동 마이그레이션
    // ALTER TABLE ... RENAME TO / RENAME COLUMN 으로 리네임 (데이터 보존)
    private static void MigrateSchema(SQLiteConnection db, bool includeSubVerse = false)
    {
        // Returns before any rename when none of the old table names exist; NewSongSubVerse is
        // only looked for when includeSubVerse is set, so the hymn database ignores it.
        if (!TableExists(db, "Hymn") && !TableExists(db, "HymnVerse") && (!includeSubVerse || !TableExists(db, "NewSongSubVerse")))
        {
            return; // 구 명칭이 없으면 마이그레이션 불필요
        }

        // Tracks whether any rename ran, only to decide whether the completion message is logged.
        bool migrated = false;

        // 1. 테이블 리네임
        if (TableExists(db, "Hymn") && !TableExists(db, "Song"))
        {
            // Each rename runs only when the old name exists and the new one does not, so running
            // this again on a migrated file does nothing, and a file holding both names keeps both
            // untouched.
            Serilog.Log.Information("Migrating table: Hymn → Song");
            db.Execute("ALTER TABLE \"Hymn\" RENAME TO \"Song\"");
            migrated = true;
        }
        if (TableExists(db, "HymnVerse") && !TableExists(db, "Verse"))
        {
            Serilog.Log.Information("Migrating table: HymnVerse → Verse");
            db.Execute("ALTER TABLE \"HymnVerse\" RENAME TO \"Verse\"");
            migrated = true;
        }

        // 2. 컬럼 리네임
        if (TableExists(db, "Verse") && ColumnExists(db, "Verse", "HymnNumber") && !ColumnExists(db, "Verse", "SongNumber"))
        {
            // Column renames are checked after the table renames because they look the table up
            // under its new name Verse.
            Serilog.Log.Information("Migrating column: Verse.HymnNumber → Verse.SongNumber");
            db.Execute("ALTER TABLE \"Verse\" RENAME COLUMN \"HymnNumber\" TO \"SongNumber\"");
            migrated = true;
        }
        if (includeSubVerse)
        {
            if (TableExists(db, "NewSongSubVerse") && !TableExists(db, "SubVerse"))
            {
                Serilog.Log.Information("Migrating table: NewSongSubVerse → SubVerse");
                db.Execute("ALTER TABLE \"NewSongSubVerse\" RENAME TO \"SubVerse\"");
                migrated = true;
            }
            // Same order rule: this column check depends on the NewSongSubVerse table rename just
            // above.
            if (TableExists(db, "SubVerse") && ColumnExists(db, "SubVerse", "HymnNumber") && !ColumnExists(db, "SubVerse", "SongNumber"))
            {
                Serilog.Log.Information("Migrating column: SubVerse.HymnNumber → SubVerse.SongNumber");
                db.Execute("ALTER TABLE \"SubVerse\" RENAME COLUMN \"HymnNumber\" TO \"SongNumber\"");
                migrated = true;
            }
        }

        if (migrated)
        {
            Serilog.Log.Information("Database schema migration completed");
        }
    }

    // 테이블 생성
    public static void CreateSongTables(this SQLiteConnection connection)
    {
        // The Song table comes from sqlite-net's mapping of SongRecord, while Verse is created
        // from the SQL text that VerseRecord provides.
        connection.CreateTable<SongRecord>();
        connection.CreateCommand(VerseRecord.SqlCreateTable).ExecuteNonQuery();
    }

    // === Parser ===

    // 찬송가 텍스트 파싱 → res/hymn.db (Song/Verse)
    public static void HymnParse()
    {
        using var db = new SQLiteConnection("res/hymn.db");

        // A failure here is only logged, and parsing goes on against whatever schema the file
        // already has.
        try
        {
            db.CreateSongTables();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("CreateSongTables Error: {Error}", ex.Message);
        }

        // Each line is expected as tab-separated fields after a leading number: a title line with
        // number and title, a lyric line with an optional verse label, an amen line with an empty
        // middle field, or a bare number.
        String[] lines = File.ReadAllLines("res/찬송가-utf8.txt");

        // In titleRegex group 1 is the song number and group 2 the title; in lyricRegex group 1 is
        // the optional verse label and group 3 the lyric text.
        Regex titleRegex = new Regex(@"^\d+\t찬(\d+)장\t(.+)", RegexOptions.Compiled);
        Regex lyricRegex = new Regex(@"^\d+\t((\d+절)|\(후렴\))?\t(.+)", RegexOptions.Compiled);
        Regex amenRegex = new Regex(@"^\d+\t\t아-멘$", RegexOptions.Compiled);

        // State carried across lines: the song currently being filled and the verse record that
        // new lyric lines are appended to.
        Song? hymn = null;
        VerseRecord? lyric = null;

        foreach (var text in lines)
        {
            // The order of checks matters: an amen line (a number, two tabs, the amen text) would
            // also match lyricRegex with an empty label, so it must be tested before the lyric
            // case.
            if (titleRegex.IsMatch(text))
            {
                var matched = titleRegex.Match(text);

                // 제목 파싱
                var hymnNo = matched.Groups[1].Value;
                var title = matched.Groups[2].Value;

                // 곡
                var hymnNoInt = int.Parse(hymnNo);
                Serilog.Log.Debug("Hymn Title: {Title}, No: {HymnNo}", title, hymnNo);
                // The record is read back by its number after the insert, so Song wraps the row as
                // stored in the database.
                db.Insert(new SongRecord { Number = hymnNoInt, Title = title });
                hymn = new Song(db.Get<SongRecord>(record => record.Number == hymnNoInt));
            }
            else if (amenRegex.IsMatch(text))
            {
                Serilog.Log.Debug("Hymn Amen: {Line}", text);
                // Amen and lyric lines that come before any title line have no song to attach to
                // and are skipped with a warning.
                if (hymn is null)
                {
                    Serilog.Log.Warning("Song is null");
                    continue;
                }
                // Marks the current song as ending with amen and writes the updated song row back.
                hymn.Record.FinalAmen = true;
                db.InsertOrReplace(hymn.Record);
            }
            else if (lyricRegex.IsMatch(text))
            {
                // 가사 파싱
                Match match = lyricRegex.Match(text);

                var verNo = match.Groups[1].Value;
                var verText = match.Groups[3].Value;
                Serilog.Log.Debug("Hymn Verse: {VerseNo}, Text: {VerseText}", verNo, verText);
                if (hymn is null)
                {
                    Serilog.Log.Warning("Song is null");
                    continue;
                }

                // && binds tighter than ||, so a new verse starts when there is none yet, when the
                // song changed, or when the line carries a non-empty label different from the
                // current one. Example: lines labelled 1절, then unlabelled, then 2절 give two
                // records, with the unlabelled text joined to the first by a newline.
                if (lyric is null || lyric.SongNumber != hymn.Number || string.IsNullOrEmpty(verNo) == false && !lyric.Verse.Equals(verNo))
                {
                    lyric = new VerseRecord { SongNumber = hymn.Number, Verse = verNo };
                }
                // Text grows by one line per newline, and the record is written again after each
                // appended line.
                lyric.Text = string.IsNullOrEmpty(lyric.Text) ? verText : lyric.Text + "\n" + verText;
                db.InsertOrReplace(lyric);
            }
            else
            {
                // A line holding only a number is dropped without a warning; any other unmatched
                // line is logged and skipped.
                if (int.TryParse(text, out int num))
                {
                    // 목록에만 있는 번호
                }
                else
                {
                    Serilog.Log.Warning("Unknown line: {Line}", text);
                }
            }
        }
    }

    /// 새 찬송가 파서 (res/새노래-utf8.txt → res/newsong.db)
    public static void NewSongParse()
    {
        // Same line-by-line state machine as HymnParse, reading a different source file into
        // res/newsong.db with the title prefix 새 instead of 찬.
        using var db = new SQLiteConnection("res/newsong.db");

        try
        {
            db.CreateSongTables();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error("CreateNewSongTables Error: {Error}", ex.Message);
        }

        String[] lines = File.ReadAllLines("res/새노래-utf8.txt");

        Regex titleRegex = new Regex(@"^\d+\t새(\d+)장\t(.+)", RegexOptions.Compiled);
        Regex lyricRegex = new Regex(@"^\d+\t((\d+절)|\(후렴\))?\t(.+)", RegexOptions.Compiled);
        Regex amenRegex = new Regex(@"^\d+\t\t아-멘$", RegexOptions.Compiled);

        Song? song = null;
        VerseRecord? verse = null;

        foreach (var text in lines)
        {
            if (titleRegex.IsMatch(text))
            {
                var matched = titleRegex.Match(text);

                var songNo = matched.Groups[1].Value;
                var title = matched.Groups[2].Value;

                var songNoInt = int.Parse(songNo);
                Serilog.Log.Debug("Hymn Title: {Title}, No: {HymnNo}", title, songNo);
                db.Insert(new SongRecord { Number = songNoInt, Title = title });
                song = new Song(db.Get<SongRecord>(record => record.Number == songNoInt));
            }
            else if (amenRegex.IsMatch(text))
            {
                Serilog.Log.Debug("Hymn Amen: {Line}", text);
                if (song is null)
                {
                    Serilog.Log.Warning("Song is null");
                    continue;
                }
                song.Record.FinalAmen = true;
                db.InsertOrReplace(song.Record);
            }
            else if (lyricRegex.IsMatch(text))
            {
                Match match = lyricRegex.Match(text);

                var verNo = match.Groups[1].Value;
                var verText = match.Groups[3].Value;
                Serilog.Log.Debug("Hymn Verse: {VerseNo}, Text: {VerseText}", verNo, verText);
                if (song is null)
                {
                    Serilog.Log.Warning("Song is null");
                    continue;
                }

                // Same verse-boundary rule as in HymnParse: a new record starts only on a new song
                // or a differing non-empty label.
                if (verse is null || verse.SongNumber != song.Number || string.IsNullOrEmpty(verNo) == false && !verse.Verse.Equals(verNo))
                {
                    verse = new VerseRecord { SongNumber = song.Number, Verse = verNo };
                }
                verse.Text = string.IsNullOrEmpty(verse.Text) ? verText : verse.Text + "\n" + verText;
                db.InsertOrReplace(verse);
            }
            else
            {
                if (int.TryParse(text, out int num))
                {
                    // 목록에만 있는 번호
                }
                else
                {
                    Serilog.Log.Warning("Unknown line: {Line}", text);
                }
            }
        }
    }

    // === Loader ===

    public static Dictionary<int, Song> LoadHymns()
    {
        // Under the Avalonia designer a relative path into res is used; at run time the path comes
        // from ResourcePaths.
        var defaultDb = Avalonia.Controls.Design.IsDesignMode ? "../../../res/hymn.db" : ResourcePaths.HymnDb;
        using var db = new SQLiteConnection(defaultDb, true);
        // Renames must run before the typed Table queries, which read the Song and Verse names.
        MigrateSchema(db);
        // Songs are keyed by Number; a duplicate Number would make ToDictionary throw.
        var hymns = db.Table<SongRecord>().ToDictionary(a => a.Number, a => new Song(a));
        foreach (var verse in db.Table<VerseRecord>())
        {
            // Verses whose SongNumber has no song row are logged and left out; the rest are added
            // in the order the table returns them.
            if (!hymns.TryGetValue(verse.SongNumber, out Song? hymn))
            {
                Serilog.Log.Warning("Song not found for verse: {SongNumber}", verse.SongNumber);
                continue;
            }
            hymn.Verses.Add(verse);
        }
        return hymns;
    }

    public static Dictionary<int, Song> LoadNewSongs()
    {
        var defaultDb = Avalonia.Controls.Design.IsDesignMode ? "../../../res/newsong.db" : ResourcePaths.NewsongDb;
        using var db = new SQLiteConnection(defaultDb, true);
        // includeSubVerse also renames the old sub-verse table and its number column.
        MigrateSchema(db, true);
        var newSongs = db.Table<SongRecord>().ToDictionary(a => a.Number, a => new Song(a));
        foreach (var verse in db.Table<VerseRecord>())
        {
            if (!newSongs.TryGetValue(verse.SongNumber, out Song? newSong))
            {
                Serilog.Log.Warning("NewSong not found for verse: {SongNumber}", verse.SongNumber);
                continue;
            }
            newSong.Verses.Add(verse);
        }
        // This call must follow the verse loop. The sub-verse split reads the Verses just attached
        // to each song, so calling it earlier would find no verses and write nothing.
        EnsureSubVerseTable(db, newSongs.Values);
        foreach (var subVerse in db.Table<SubVerseRecord>())
        {
            if (!newSongs.TryGetValue(subVerse.SongNumber, out Song? newSong))
            {
                Serilog.Log.Warning("NewSong not found for sub-verse: {SongNumber}", subVerse.SongNumber);
                continue;
            }

            newSong.SubVerses.Add(subVerse);
        }
        return newSongs;
    }

    // === 서브절 테이블 생성 및 마이그레이션 ===

    private static void EnsureSubVerseTable(SQLiteConnection db, IEnumerable<Song> songs)
    {
        // 테이블 생성
        db.CreateCommand(SubVerseRecord.SqlCreateTable).ExecuteNonQuery();

        // 이미 데이터가 있으면 마이그레이션 건너뜀
        int count = db.ExecuteScalar<int>("SELECT COUNT(*) FROM SubVerse");
        // Any existing row means the table was filled before, so the split runs once per database,
        // and later changes to Verse rows are not carried into SubVerse.
        if (count > 0)
        {
            Serilog.Log.Debug("SubVerse table already has {Count} records, skipping migration", count);
            return;
        }

        // 기존 VerseRecord 데이터를 SubVerse로 마이그레이션
        Serilog.Log.Information("Migrating NewSong verses to sub-verses (max {MaxLines} lines per sub-verse)",
            MaxLinesPerSubVerse);

        // All inserts share one transaction, so a failure leaves the table empty and the split is
        // tried again on the next load.
        db.BeginTransaction();
        try
        {
            foreach (var song in songs)
            {
                foreach (var record in song.Verses)
                {
                    // 원본 텍스트 줄 분리
                    var rawLines = record.Text.Split('\n');

                    // 5줄 이상이면 서브절로 분할
                    int subIndex = 0;
                    // Steps through the lines in blocks of MaxLinesPerSubVerse, and SubIndex
                    // numbers the blocks from 0 within each verse. A verse with empty text still
                    // yields one empty sub-verse, since Split returns one empty element.
                    for (int i = 0; i < rawLines.Length; i += MaxLinesPerSubVerse)
                    {
                        var lines = rawLines.Skip(i).Take(MaxLinesPerSubVerse).ToArray();
                        var subText = string.Join("\n", lines);

                        var subRecord = new SubVerseRecord
                        {
                            SongNumber = record.SongNumber,
                            Verse = record.Verse,
                            SubIndex = subIndex,
                            Text = subText
                        };
                        db.Insert(subRecord);
                        subIndex++;
                    }
                }
            }

            db.Commit();
            Serilog.Log.Information("Migration completed");
        }
        catch (Exception ex)
        {
            // After the rollback the exception is rethrown, so LoadNewSongs fails instead of
            // returning songs without sub-verses.
            db.Rollback();
            Serilog.Log.Error(ex, "Migration failed, rolling back");
            throw;
        }
    }

    /// <summary>
    /// Shared placeholder song built from a default SongRecord, which IsEmptySong compares against.
    /// </summary>
    public static readonly Song EmptySong = new Song(new SongRecord { });

    public static bool IsEmptySong(this Song song)
    {
        // A song counts as empty when it is the placeholder instance itself or has the
        // placeholder's number and title, so songs built from an equal record also match.
        return song == EmptySong || (song.Record.Number == EmptySong.Number && song.Title.Equals(EmptySong.Title));
    }
}
