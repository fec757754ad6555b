using System;
using System.Collections.Generic;
using System.Linq;
using EvriTro.Models;
using EvriTro.Services;
using ReactiveUI;
using Serilog;

namespace EvriTro.ViewModels;

// Gospel songs: the server list and the user's local songs in one list, the badges of the
// selected song and what may be done with it.
public partial class ContentPanelViewModel
{
    private GospelDbLoadStatus _gospelDbLoadStatus = GospelDbLoadStatus.Missing;
    private bool _gospelConfirmedCurrent;
    private string? _gospelSyncStatus;
    private readonly HashSet<string> _gospelSubmitsInFlight = new(StringComparer.Ordinal);

    /// <summary>Source of the selected song, for its badge.</summary>
    public GospelSource? GospelSource => SelectedGospel?.Source;

    /// <summary><see cref="GospelBadgeState.Resolve"/> of the selected song.</summary>
    public string? GospelSyncStatus => _gospelSyncStatus;

    /// <summary>
    /// A local song can be edited or deleted unless its registration request is being sent or
    /// awaits review (the reviewer sees the content as it was sent).
    /// </summary>
    public bool CanEditGospel =>
        SelectedGospel is { Source: Models.GospelSource.Local } song
        && song.Record.SyncStatus != GospelBadgeState.Pending
        && !_gospelSubmitsInFlight.Contains(song.Uuid);

    /// <summary>Only a plain local song can be sent for registration (GospelSubmitCore's rule).</summary>
    public bool CanSubmitGospel =>
        SelectedGospel is { Source: Models.GospelSource.Local } song
        && song.Record.SyncStatus == Models.GospelSource.Local.ToString()
        && !_gospelSubmitsInFlight.Contains(song.Uuid);

    /// <summary>The selected song is the local copy of a song the server has taken in.</summary>
    public bool IsSelectedGospelMerged =>
        SelectedGospel is { Source: Models.GospelSource.Local } song
        && song.Record.SyncStatus == GospelBadgeState.Merged;

    /// <summary>
    /// The server list counts as complete only when gospel.db was read and the last update check
    /// confirmed it is the server's current list.
    /// </summary>
    internal bool IsGospelServerSetAuthoritative =>
        _gospelDbLoadStatus == GospelDbLoadStatus.Loaded && _gospelConfirmedCurrent;

    /// <summary>Takes the result of the update check; the badges follow it.</summary>
    public void ApplyUpdateCheckOutcome(UpdateCheckOutcome outcome)
    {
        _gospelConfirmedCurrent = outcome.GospelConfirmedCurrent;
        RefreshGospelBadges();
    }

    /// <summary>Server songs first, then the local ones, each in GospelMerge.InvariantOrder.</summary>
    private void LoadGospelSongs()
    {
        var (serverSongs, status) = GospelLocalDb.LoadServerSongs();
        _gospelDbLoadStatus = status;
        foreach (var song in serverSongs) GospelList.Add(song);
        foreach (var song in GospelLocalDb.LoadAll()) GospelList.Add(song);
    }

    internal void RefreshGospelBadges()
    {
        var song = SelectedGospel;
        _gospelSyncStatus = song is null
            ? null
            : GospelBadgeState.Resolve(song, FindGospelServerTwin(song), IsGospelServerSetAuthoritative);
        this.RaisePropertyChanged(nameof(GospelSource));
        this.RaisePropertyChanged(nameof(GospelSyncStatus));
        this.RaisePropertyChanged(nameof(CanEditGospel));
        this.RaisePropertyChanged(nameof(CanSubmitGospel));
        this.RaisePropertyChanged(nameof(IsSelectedGospelMerged));
    }

    internal Dictionary<string, GospelSong> GospelServerSongs()
    {
        var server = new Dictionary<string, GospelSong>(StringComparer.Ordinal);
        foreach (var song in GospelList.Where(s => s.Source == Models.GospelSource.Server))
            server.TryAdd(song.Uuid, song);
        return server;
    }

    /// <summary>The server song with the local song's uuid, otherwise its duplicate by title and first line.</summary>
    internal GospelSong? FindGospelServerTwin(GospelSong song, IReadOnlyDictionary<string, GospelSong>? serverSongs = null)
    {
        if (song.Source != Models.GospelSource.Local) return null;
        serverSongs ??= GospelServerSongs();
        return serverSongs.TryGetValue(song.Uuid, out var twin)
            ? twin
            : GospelDuplicateDetector.FindServerTwin(song, serverSongs);
    }

    internal GospelSong? FindLocalGospel(string uuid) =>
        GospelList.FirstOrDefault(s => s.Source == Models.GospelSource.Local && s.Uuid == uuid);

    /// <summary>
    /// Pending local songs whose uuid the server list now holds were taken in: they are stamped
    /// Merged and saved. A song whose save fails stays pending for the next time.
    /// </summary>
    public IReadOnlyList<GospelSong> ReconcilePendingGospels()
    {
        var server = GospelServerSongs();
        var merged = new List<GospelSong>();
        foreach (var song in GospelList.Where(s => s.Source == Models.GospelSource.Local
                                                  && s.Record.SyncStatus == GospelBadgeState.Pending
                                                  && server.ContainsKey(s.Uuid)).ToList())
        {
            song.StampMerged();
            if (GospelLocalDb.Upsert(song))
            {
                merged.Add(song);
            }
            else
            {
                song.Record.SyncStatus = GospelBadgeState.Pending;
                Log.Warning("Could not save the merged state of gospel song {Uuid}", song.Uuid);
            }
        }
        if (merged.Count > 0)
        {
            Log.Information("{Count} pending gospel song(s) found in the server list", merged.Count);
            RefreshGospelBadges();
        }
        return merged;
    }

    internal void SetGospelSubmitInFlight(string uuid, bool inFlight)
    {
        if (inFlight) _gospelSubmitsInFlight.Add(uuid);
        else _gospelSubmitsInFlight.Remove(uuid);
        RefreshGospelBadges();
    }

    internal bool IsGospelSubmitInFlight(string uuid) => _gospelSubmitsInFlight.Contains(uuid);

    /// <summary>
    /// Puts the local song in place of the local song with its uuid, or adds it after the other
    /// local songs. The selection follows it when it was selected, and a new song is selected;
    /// neither rewrites the documents.
    /// </summary>
    internal void ReplaceGospel(GospelSong song)
    {
        var index = IndexOfLocalGospel(song.Uuid);
        var wasSelected = index >= 0 && ReferenceEquals(SelectedGospel, GospelList[index]);
        if (index >= 0)
        {
            GospelList[index] = song;
        }
        else
        {
            GospelList.Add(song);
        }

        if (index < 0 || wasSelected)
        {
            // The setter ignores the same instance, so an edit in place still rebuilds the grid.
            if (ReferenceEquals(SelectedGospel, song)) SelectedGospel = null;
            SelectGospelKeepingDocuments(song);
        }
        else
        {
            RefreshGospelBadges();
        }
    }

    /// <summary>
    /// Removes the local song with this uuid. When it was selected, its server twin (same uuid) is
    /// selected, otherwise the song that took its place; neither rewrites the documents.
    /// </summary>
    internal void RemoveGospel(string uuid)
    {
        var index = IndexOfLocalGospel(uuid);
        if (index < 0) return;
        var wasSelected = ReferenceEquals(SelectedGospel, GospelList[index]);
        GospelList.RemoveAt(index);
        if (!wasSelected)
        {
            RefreshGospelBadges();
            return;
        }

        SelectGospelKeepingDocuments(GospelList.FirstOrDefault(s => s.Source == Models.GospelSource.Server && s.Uuid == uuid)
                         ?? (GospelList.Count == 0 ? null : GospelList[Math.Min(index, GospelList.Count - 1)]));
    }

    /// <summary>Selects a song without writing it into the section's selected document.</summary>
    private void SelectGospelKeepingDocuments(GospelSong? song)
    {
        _isShowingDocument = true;
        try
        {
            SelectedGospel = song;
        }
        finally
        {
            _isShowingDocument = false;
        }
    }

    private int IndexOfLocalGospel(string uuid)
    {
        for (var i = 0; i < GospelList.Count; i++)
        {
            if (GospelList[i].Source == Models.GospelSource.Local && GospelList[i].Uuid == uuid) return i;
        }
        return -1;
    }
}
