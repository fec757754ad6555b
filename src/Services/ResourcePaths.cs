using System;
using System.IO;

namespace EvriTro.Services;

/// <summary>
/// The SQLite files the program reads, in res/ beside the program. DatabaseUpdater replaces them
/// in place; the parsers in BibleExtension/SongExtension write the same names relative to the
/// working directory.
/// </summary>
public static class ResourcePaths
{
    public static string ResDirectory => Path.Combine(AppContext.BaseDirectory, "res");

    public static string BibleDb => Path.Combine(ResDirectory, "krv.db");
    public static string HymnDb => Path.Combine(ResDirectory, "hymn.db");
    public static string NewsongDb => Path.Combine(ResDirectory, "newsong.db");
    public static string GospelDb => Path.Combine(ResDirectory, "gospel.db");
}
