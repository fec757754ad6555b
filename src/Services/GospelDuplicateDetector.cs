using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvriTro.Models;

namespace EvriTro.Services;

public static class GospelDuplicateDetector
{
    // Normalizes text for the duplicate-suspicion comparison only: keeps letters
    // and digits, lowercased, and drops everything else.
    public static string NormalizeForMatch(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
        }
        return sb.ToString();
    }

    // Match key for one song: normalized Title plus the normalized first line of the
    // song's own first verse. A song without either has no key.
    private static string? MatchKey(GospelSong song)
    {
        var title = NormalizeForMatch(song.Title);
        if (title.Length == 0) return null;

        var firstLine = FirstMatchableLine(song);
        return firstLine is null ? null : title + "\n" + firstLine;
    }

    // Normalized first line of the song's first verse. Lines that normalize to empty
    // are skipped, so punctuation-only openers don't forfeit the match.
    private static string? FirstMatchableLine(GospelSong song)
    {
        var firstVerse = song.GetFirstVerse();
        if (firstVerse.Count == 0) return null;

        var firstVerseText = firstVerse[0].Text;

        foreach (var rawLine in firstVerseText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            var normalized = NormalizeForMatch(rawLine);
            if (normalized.Length > 0) return normalized;
        }

        return null;
    }

    // Matches each Local song whose uuid the server set doesn't contain against the
    // server song sharing its match key (the first by GospelMerge.InvariantOrder when
    // several share it). Each candidate records whether the local copy's content is
    // identical to the server song. The list is sorted by GospelMerge.InvariantOrder
    // of the local songs.
    public static List<GospelDuplicateCandidate> FindCandidates(
        IEnumerable<GospelSong> localSongs,
        IReadOnlyDictionary<string, GospelSong> serverSongs)
    {
        if (localSongs is null || serverSongs is null || serverSongs.Count == 0) return new List<GospelDuplicateCandidate>();

        var serverByKey = new Dictionary<string, GospelSong>(StringComparer.Ordinal);
        foreach (var server in serverSongs.Values)
        {
            var key = MatchKey(server);
            if (key is null) continue;
            if (!serverByKey.TryGetValue(key, out var existing)
                || GospelMerge.InvariantOrder.Compare(server, existing) < 0)
            {
                serverByKey[key] = server;
            }
        }

        if (serverByKey.Count == 0) return new List<GospelDuplicateCandidate>();

        var candidates = new List<GospelDuplicateCandidate>();
        foreach (var local in localSongs)
        {
            if (local.Source != GospelSource.Local) continue;
            if (local.Record.SyncStatus != GospelSource.Local.ToString()) continue;
            if (serverSongs.ContainsKey(local.Uuid)) continue;

            var localKey = MatchKey(local);
            if (localKey is null) continue;
            if (!serverByKey.TryGetValue(localKey, out var server)) continue;

            candidates.Add(new GospelDuplicateCandidate(local, server, !GospelMerge.HasDivergedFromServer(local, server)));
        }

        candidates.Sort((a, b) => GospelMerge.InvariantOrder.Compare(a.Local, b.Local));
        return candidates;
    }

    public static GospelSong? FindServerTwin(GospelSong song, IReadOnlyDictionary<string, GospelSong> serverSongs)
    {
        if (song is null) return null;
        var candidates = FindCandidates(new[] { song }, serverSongs);
        return candidates.FirstOrDefault()?.Server;
    }
}
