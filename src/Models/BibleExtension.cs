/*
 * Fills a SQLite table of Bible verses from a tab-separated text file and reads them back.
 * BibleParse matches each line, converts the book name and numbers, and inserts one Bible row per
 * matching line. LoadBible opens the database and returns every verse in reading order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using EvriTro.Services;
using Serilog;
using SQLite;

namespace EvriTro.Models;

public static class BibleExtension
{
    public static void BibleParse()
    {
        using SQLiteConnection db = new SQLiteConnection("res/krv.db");

        // A failed table creation is only logged, and parsing still goes on.
        try
        {
            db.CreateTable<Bible>();
        }
        catch (Exception e)
        {
            Log.Error("CreateBibleTable Error: {Error}", e.Message);
        }

        var list = File.ReadAllLines("res/한글성경-revised.txt");
        // Captures a word-character book name, chapter digits, verse digits and the remaining
        // text, separated by tabs.
        var reg = new Regex(@"^(\w+)\t(\d+)\t(\d+)\t(.+)", RegexOptions.Compiled);
        foreach (var line in list)
        {
            var match = reg.Match(line);
            // Lines that do not match are logged and skipped, so they never reach the database.
            if (!match.Success)
            {
                Log.Warning("Unknown line: {Line}", line);
                continue;
            }

            var book = match.Groups[1].Value;
            var chapter = match.Groups[2].Value;
            var verse = match.Groups[3].Value;
            var text = match.Groups[4].Value.Trim();

            Log.Debug("Bible Book: {Book}, Chapter: {Chapter}, Verse: {Verse}, Text: {Text}", book, chapter, verse, text);
            // A digit run too long for int makes int.Parse throw, which ends the import partway.
            db.Insert(new Bible
            {
                Book = BookExtension.FromKorean(book),
                Chapter = int.Parse(chapter),
                Verse = int.Parse(verse),
                Text = text,
            });
        }
    }

    public static List<Bible> LoadBible()
    {
        try
        {
            // In design mode the database is taken from a path three directories up.
            var path = Design.IsDesignMode ? "../../../res/krv.db" : ResourcePaths.BibleDb;
            using SQLiteConnection db = new SQLiteConnection(path);
            // Rows are sorted by book, then chapter, then verse.
            return db.Table<Bible>().OrderBy(b => b.Book).ThenBy(b => b.Chapter).ThenBy(b => b.Verse).ToList();
        }
        catch (Exception e)
        {
            // The error is logged and then rethrown, so callers still see the failure.
            Log.Error(e, "LoadBible Error: {Error}", e.Message);
            throw;
        }
    }
}
