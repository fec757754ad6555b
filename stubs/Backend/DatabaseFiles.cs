// Stand-in for the real backend's database files (krv.db, hymn.db, newsong.db, gospel.db); not the real service.
using System.Security.Cryptography;
using EvriTro.Models;
using EvriTro.Services;
using SQLite;

/// <summary>
/// The four SQLite files the program downloads. They are built fresh at every start: krv.db,
/// hymn.db and newsong.db by the program's own parsers from the sample texts in res/, gospel.db
/// from <see cref="SeedGospelSongs"/>. Each file is served from an in-memory copy whose hash was
/// taken from the same bytes, so a download always matches the hash the check gave for it at that
/// moment. An approved gospel request rewrites gospel.db and raises the data version.
/// </summary>
public sealed class DatabaseFiles
{
    /// <summary>
    /// The stand-in's data version; each approved gospel request appends a revision (".1", ".2").
    /// </summary>
    public const string DataVersion = "2026.12.18";

    public const string Bible = "krv.db";
    public const string Hymn = "hymn.db";
    public const string Newsong = "newsong.db";
    public const string Gospel = "gospel.db";

    private const int MaxLinesPerSubVerse = 4;

    private static readonly string[] SampleTexts = ["한글성경-revised.txt", "찬송가-utf8.txt", "새노래-utf8.txt"];

    private readonly object _gate = new();
    private readonly string _dataDir;
    private readonly Dictionary<string, ServedFile> _files = new(StringComparer.Ordinal);
    private int _revision;

    public sealed record ServedFile(string Name, byte[] Content, string Hash);

    private DatabaseFiles(string dataDir)
    {
        _dataDir = dataDir;
    }

    public string LatestVersion
    {
        get { lock (_gate) return _revision == 0 ? DataVersion : $"{DataVersion}.{_revision}"; }
    }

    /// <summary>
    /// Empties <paramref name="dataDir"/> and builds the four files into it.
    /// </summary>
    public static DatabaseFiles Build(string dataDir, ILogger logger)
    {
        if (Directory.Exists(dataDir))
            Directory.Delete(dataDir, recursive: true);
        var work = Path.Combine(dataDir, "build");
        var workRes = Path.Combine(work, "res");
        Directory.CreateDirectory(workRes);

        // The sample texts ship with the program (its res/*.txt content, copied beside this build).
        var sourceRes = Path.Combine(AppContext.BaseDirectory, "res");
        foreach (var name in SampleTexts)
        {
            var source = Path.Combine(sourceRes, name);
            if (!File.Exists(source))
                throw new FileNotFoundException($"Sample text missing: {source}. Build the stand-in so the program's res/*.txt are copied.", source);
            File.Copy(source, Path.Combine(workRes, name));
        }

        // The parsers read and write "res/..." relative to the working directory.
        var previous = Directory.GetCurrentDirectory();
        Directory.SetCurrentDirectory(work);
        try
        {
            BibleExtension.BibleParse();
            SongExtension.HymnParse();
            SongExtension.NewSongParse();
        }
        finally
        {
            Directory.SetCurrentDirectory(previous);
        }

        foreach (var name in new[] { Bible, Hymn, Newsong })
            File.Move(Path.Combine(workRes, name), Path.Combine(dataDir, name));
        Directory.Delete(work, recursive: true);

        CreateGospelDb(Path.Combine(dataDir, Gospel));

        var files = new DatabaseFiles(dataDir);
        foreach (var name in new[] { Bible, Hymn, Newsong, Gospel })
        {
            var served = files.Load(name);
            logger.LogInformation("Serving {Name}: {Bytes} bytes, sha256 {Hash}", name, served.Content.Length, served.Hash);
        }
        return files;
    }

    public ServedFile? Get(string name)
    {
        lock (_gate) return _files.GetValueOrDefault(name);
    }

    /// <summary>
    /// Compares the client's hashes with the served files. A missing client hash means that file
    /// differs; a differing version alone is also an update (the client then only records it).
    /// </summary>
    public UpdateCheckData Check(UpdateCheckRequest request)
    {
        lock (_gate)
        {
            var entries = new[]
            {
                Entry(Bible, request.BibleHash),
                Entry(Hymn, request.HymnHash),
                Entry(Newsong, request.NewsongHash),
                Entry(Gospel, request.GospelHash),
            };
            var latest = LatestVersion;
            return new UpdateCheckData
            {
                HasUpdate = entries.Any(e => e.NeedsUpdate)
                    || !string.Equals(request.CurrentVersion, latest, StringComparison.Ordinal),
                LatestVersion = latest,
                Files = new UpdateCheckFiles { Bible = entries[0], Hymn = entries[1], Newsong = entries[2], Gospel = entries[3] },
            };
        }

        UpdateFileInfo Entry(string name, string? clientHash)
        {
            var served = _files[name];
            return new UpdateFileInfo
            {
                NeedsUpdate = clientHash is null || !string.Equals(clientHash, served.Hash, StringComparison.OrdinalIgnoreCase),
                Path = "api/db/files/" + name,
                Hash = served.Hash,
            };
        }
    }

    /// <summary>
    /// Writes an approved song into gospel.db under the request's uuid, replacing the song with
    /// that uuid if there is one. The file is rewritten through a copy, so the served bytes change
    /// only once the new file is complete.
    /// </summary>
    public void WriteGospelSong(GospelChangeRequestBody song)
    {
        lock (_gate)
        {
            var path = Path.Combine(_dataDir, Gospel);
            var temp = path + ".tmp";
            File.Copy(path, temp, overwrite: true);
            using (var db = new SQLiteConnection(temp))
            {
                db.RunInTransaction(() =>
                {
                    db.Execute("DELETE FROM SubVerse WHERE SongUuid = ?", song.Uuid);
                    db.Execute("DELETE FROM Verse WHERE SongUuid = ?", song.Uuid);
                    InsertSong(db, new GospelSongRecord
                    {
                        Uuid = song.Uuid,
                        Number = song.Number,
                        Title = song.Title,
                        // Stored as sent (null when the client left it empty), so the copies compare equal.
                        Category = song.Category!,
                        SyncStatus = "Server",
                        UpdatedAt = DateTime.UtcNow.ToString("o"),
                        SourceAttribution = song.SourceAttribution!,
                        CopyrightConsentAt = song.CopyrightConsentAt,
                        FinalAmen = song.FinalAmen,
                    }, song.Verses.Select(v => (v.Verse, v.Text)));
                });
            }
            File.Move(temp, path, overwrite: true);
            _revision++;
            Load(Gospel);
        }
    }

    private ServedFile Load(string name)
    {
        var content = File.ReadAllBytes(Path.Combine(_dataDir, name));
        var served = new ServedFile(name, content, Convert.ToHexStringLower(SHA256.HashData(content)));
        lock (_gate) _files[name] = served;
        return served;
    }

    // The program's server gospel list, in its GospelSongRecord/GospelVerseRecord/GospelSubVerseRecord
    // schema.
    private static void CreateGospelDb(string path)
    {
        using var db = new SQLiteConnection(path);
        db.CreateTable<GospelSongRecord>();
        db.Execute(GospelVerseRecord.SqlCreateTable);
        db.Execute(GospelSubVerseRecord.SqlCreateTable);
        db.RunInTransaction(() =>
        {
            foreach (var (record, verses) in SeedGospelSongs())
                InsertSong(db, record, verses);
        });
    }

    // Verses longer than four lines are split into sub-verses, as the program splits new songs.
    private static void InsertSong(SQLiteConnection db, GospelSongRecord record, IEnumerable<(string Verse, string Text)> verses)
    {
        db.InsertOrReplace(record);
        foreach (var (verse, text) in verses)
        {
            db.Insert(new GospelVerseRecord { SongUuid = record.Uuid, Verse = verse, Text = text });
            var lines = text.Split('\n');
            for (int i = 0, subIndex = 0; i < lines.Length; i += MaxLinesPerSubVerse, subIndex++)
            {
                db.Insert(new GospelSubVerseRecord
                {
                    SongUuid = record.Uuid,
                    Verse = verse,
                    SubIndex = subIndex,
                    Text = string.Join("\n", lines.Skip(i).Take(MaxLinesPerSubVerse)),
                });
            }
        }
    }

    private static IEnumerable<(GospelSongRecord, (string, string)[])> SeedGospelSongs()
    {
        const string updatedAt = "2026-12-18T00:00:00.0000000Z";
        const string attribution = "EvriTro 샘플";

        GospelSongRecord Record(string uuid, int number, string title, string category, bool finalAmen = false) => new()
        {
            Uuid = uuid,
            Number = number,
            Title = title,
            Category = category,
            SyncStatus = "Server",
            UpdatedAt = updatedAt,
            SourceAttribution = attribution,
            FinalAmen = finalAmen,
        };

        yield return (Record("3f2a8c10-5d41-4b7e-9a0c-1e6f2b7d9a01", 1, "주님의 날개 아래", "위로"),
        [
            ("1절", "지친 마음 안고서\n주님 앞에 나오니\n날개 아래 품으사\n쉼을 주시네"),
            ("후렴", "주님의 날개 아래\n나 평안히 쉬리라\n폭풍이 불어와도\n두렵지 않네\n주 나를 지키시니\n나 노래하리라"),
            ("2절", "어두운 밤 지나고\n새 아침 밝아 오면\n그 사랑 노래하며\n일어서리라"),
        ]);
        yield return (Record("8b7e4d22-0c9f-4a63-b15e-7d2c3f4e5a02", 2, "온 땅이여 기뻐하라", "찬양"),
        [
            ("1절", "온 땅이여 기뻐하라\n주께서 오셨도다\n손뼉 치며 노래하라\n왕이신 주님께"),
            ("2절", "산과 들이 춤을 추고\n바다가 외치도다\n모든 숨 쉬는 것들아\n주님을 찬양하라"),
        ]);
        yield return (Record("c41d9e35-7a2b-4f18-8e6d-2b9a0c1d3e03", 3, "한 걸음씩", "고백", finalAmen: true),
        [
            ("1절", "한 걸음씩 한 걸음씩\n주님 따라 걸어가네\n보이지 않는 길이라도\n주 손 잡고 가리"),
        ]);
    }
}
