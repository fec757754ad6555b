/*
 * Defines the saved list of prompt documents: each item records a mode plus nullable payloads for
 * Bible, hymn, new song, gospel song or memo content.
 */
using System.Collections.Generic;
using EvriTro.ViewModels;

namespace EvriTro.Settings;

public class DocumentsSettings
{
    public string Version { get; set; } = JsonMigrator.CurrentVersion;
    public List<PromptDocumentItem> Documents { get; set; } = [];
}

public class PromptDocumentItem
{
    public PromptMode Mode { get; set; }
    public BibleDocument? Bible { get; set; }
    public HymnDocument? Hymn { get; set; }
    /// <summary>
    /// New songs reuse the hymn shape of a number, verse numbers and a sub-index.
    /// </summary>
    public HymnDocument? NewSong { get; set; }
    public GospelSongDocument? GospelSong { get; set; }
    public MemoDocument? Memo { get; set; }
}

public class BibleDocument
{
    public List<BibleVerseKey> Verses { get; set; } = [];
}

public class HymnDocument
{
    public int Number { get; set; }
    public List<int> Verses { get; set; } = [];
    public int SubIndex { get; set; }
}

public class GospelSongDocument
{
    public string Uuid { get; set; } = string.Empty;
    /// <summary>
    /// Gospel song verses are strings tied to a song Uuid, whereas hymn verses are ints.
    /// </summary>
    public List<string> Verses { get; set; } = [];
    public int SubIndex { get; set; }
    public bool IsServer { get; set; }
}

public class MemoDocument
{
    public string Memo { get; set; } = string.Empty;
}
