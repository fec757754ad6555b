using System;
using System.Collections.Generic;
using System.Globalization;
using EvriTro.Models;

namespace EvriTro.Services;

// How a local gospel song compares with the server's copy of it.
public static class GospelMerge
{
    /// <summary>
    /// A total order that does not depend on list or load order: number, then title, then uuid
    /// (all ordinal), then server before local. Null sorts first.
    /// </summary>
    public static IComparer<GospelSong?> InvariantOrder { get; } = Comparer<GospelSong?>.Create(CompareInvariant);

    private static int CompareInvariant(GospelSong? a, GospelSong? b)
    {
        if (ReferenceEquals(a, b)) return 0;
        if (a is null) return -1;
        if (b is null) return 1;

        var c = a.Number.CompareTo(b.Number);
        if (c != 0) return c;
        c = string.CompareOrdinal(a.Title, b.Title);
        if (c != 0) return c;
        c = string.CompareOrdinal(a.Uuid, b.Uuid);
        if (c != 0) return c;
        return a.Source.CompareTo(b.Source);
    }

    /// <summary>
    /// True when the songs differ in what is shown: title, category, final amen, or the verses
    /// (labels and lyrics, in order). Numbers are not compared, since the server numbers its songs
    /// itself; line endings and trailing whitespace are not content.
    /// </summary>
    public static bool HasDivergedFromServer(GospelSong local, GospelSong server)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(server);

        if (!string.Equals(local.Title.Trim(), server.Title.Trim(), StringComparison.Ordinal)) return true;
        if (!string.Equals(Normalize(local.Category), Normalize(server.Category), StringComparison.Ordinal)) return true;
        if (local.FinalAmen != server.FinalAmen) return true;
        if (local.Verses.Count != server.Verses.Count) return true;

        for (var i = 0; i < local.Verses.Count; i++)
        {
            var l = local.Verses[i];
            var s = server.Verses[i];
            if (!string.Equals(l.Verse.Trim(), s.Verse.Trim(), StringComparison.Ordinal)) return true;
            if (!string.Equals(Normalize(l.Text), Normalize(s.Text), StringComparison.Ordinal)) return true;
        }
        return false;
    }

    /// <summary>
    /// Which side changed a merged copy. The copy's CopyrightConsentAt (when its request was sent,
    /// kept through the merge) is the baseline and UpdatedAt its last local edit:
    /// <list type="bullet">
    /// <item>no twin, or a stamp that cannot be read: Unknown;</item>
    /// <item>same content: None;</item>
    /// <item>not edited since the request: the copy still holds what was sent, so ServerOnly;</item>
    /// <item>edited since, and the twin changed after that edit: Both;</item>
    /// <item>edited since, twin older: LocalOnly when the server set is authoritative (the twin is
    /// the server's current song), otherwise Unknown (a newer server song may exist).</item>
    /// </list>
    /// </summary>
    public static GospelDivergence ClassifyDivergence(GospelSong song, GospelSong? serverTwin, bool serverSetAuthoritative)
    {
        ArgumentNullException.ThrowIfNull(song);
        if (serverTwin is null) return GospelDivergence.Unknown;
        if (!HasDivergedFromServer(song, serverTwin)) return GospelDivergence.None;

        if (!TryParseStamp(song.Record.CopyrightConsentAt, out var sentAt)
            || !TryParseStamp(song.Record.UpdatedAt, out var editedAt))
            return GospelDivergence.Unknown;

        if (editedAt <= sentAt) return GospelDivergence.ServerOnly;

        if (TryParseStamp(serverTwin.Record.UpdatedAt, out var serverEditedAt) && serverEditedAt > editedAt)
            return GospelDivergence.Both;

        return serverSetAuthoritative ? GospelDivergence.LocalOnly : GospelDivergence.Unknown;
    }

    private static string Normalize(string? text) =>
        (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').TrimEnd();

    private static bool TryParseStamp(string? text, out DateTime utc)
    {
        if (DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var stamp))
        {
            utc = stamp.UtcDateTime;
            return true;
        }
        utc = default;
        return false;
    }
}
