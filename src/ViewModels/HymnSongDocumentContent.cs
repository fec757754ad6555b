/*
 * Carries a song and its verses to the base prompt content, marked as hymn mode.
 */
using System.Collections.Generic;

using EvriTro.Models;

namespace EvriTro.ViewModels;

public sealed record HymnSongDocumentContent(
    Song Song,
    IReadOnlyList<VerseRecord> Verses
) : SongPromptDocumentContent(Song, Verses)
{
    /// <summary>
    /// Fixed per type, so any content built through this record reports hymn mode.
    /// </summary>
    public override PromptMode Mode => PromptMode.Hymn;
}
