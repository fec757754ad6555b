using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using EvriTro.Models;
using EvriTro.Services;
using Serilog;

namespace EvriTro.ViewModels;

// Gospel songs: saving and deleting local songs, registration requests and their outcomes.
public partial class MainWindowViewModel
{
    private readonly SemaphoreSlim _gospelOutcomeGate = new(1, 1);

    /// <summary>Title and body of a notice for the user (rejected registration requests).</summary>
    public event Action<string, string>? NoticeRequested;

    /// <summary>Sends a change request; null = failed. Set by tests; otherwise the ApiClient is asked.</summary>
    internal Func<GospelSong, Task<GospelChangeRequestResult?>>? GospelRequestSender { get; set; }

    /// <summary>Reads the caller's own requests; null = failed. Set by tests; otherwise the ApiClient is asked.</summary>
    internal Func<Task<MyChangeRequestsResponse?>>? GospelRequestReader { get; set; }

    /// <summary>
    /// Saves a new or edited local song and shows it in the list at once. False when the song's
    /// request is being sent or awaits review, or the save failed.
    /// </summary>
    public bool RegisterOrUpdateGospel(GospelSong song)
    {
        ArgumentNullException.ThrowIfNull(song);
        if (string.IsNullOrEmpty(song.Uuid) || IsGospelSubmitInFlight(song.Uuid)) return false;
        if (ContentPanelVM.FindLocalGospel(song.Uuid) is { Record.SyncStatus: GospelBadgeState.Pending })
        {
            Log.Warning("Refused to save gospel song {Uuid}: its request awaits review", song.Uuid);
            return false;
        }

        song.Source = GospelSource.Local;
        song.Record.UpdatedAt = DateTime.UtcNow.ToString("o");
        if (!GospelLocalDb.Upsert(song)) return false;
        ContentPanelVM.ReplaceGospel(song);
        return true;
    }

    /// <summary>Deletes a local song. False when it is not a local song, is being sent, or the delete failed.</summary>
    public bool DeleteGospel(string uuid)
    {
        if (IsGospelSubmitInFlight(uuid) || ContentPanelVM.FindLocalGospel(uuid) is null) return false;
        if (!GospelLocalDb.Delete(uuid)) return false;
        // Its documents go first, as RestoreDocuments drops them at the next start; otherwise they
        // would keep showing the deleted song, or the active one would take the next selection.
        foreach (var document in PromptSections.SelectMany(s => s.Items)
                     .Where(d => d.Content is GospelSongPromptDocumentContent { Song: { Source: GospelSource.Local } song } && song.Uuid == uuid)
                     .ToList())
            DeleteDocument(document);
        ContentPanelVM.RemoveGospel(uuid);
        return true;
    }

    /// <summary>Deletes the local copy of a song the server has taken in; the server song stays.</summary>
    public bool DeleteMergedLocalCopy(string uuid)
    {
        if (ContentPanelVM.FindLocalGospel(uuid) is not { Record.SyncStatus: GospelBadgeState.Merged }) return false;
        return DeleteGospel(uuid);
    }

    public bool IsGospelSubmitInFlight(string uuid) => ContentPanelVM.IsGospelSubmitInFlight(uuid);

    /// <summary>
    /// Sends the local song for registration through <see cref="GospelSubmitCore.SubmitAsync"/>.
    /// While the request is being sent the song can't be edited, deleted or sent again.
    /// </summary>
    public async Task<GospelSubmitOutcome> SubmitGospelForRegistrationAsync(string uuid, string sourceAttribution, DateTime consentUtc)
    {
        var song = ContentPanelVM.FindLocalGospel(uuid);
        if (song is null || IsGospelSubmitInFlight(uuid)) return GospelSubmitOutcome.Ineligible;

        ContentPanelVM.SetGospelSubmitInFlight(uuid, true);
        try
        {
            var outcome = await GospelSubmitCore.SubmitAsync(
                song, sourceAttribution, consentUtc,
                s => SendGospelRequestAsync(s, sourceAttribution, consentUtc),
                GospelLocalDb.Upsert);
            Log.Information("Gospel registration request for {Uuid}: {Outcome}", uuid, outcome);
            return outcome;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Gospel registration request for {Uuid} failed", uuid);
            return GospelSubmitOutcome.Failed;
        }
        finally
        {
            ContentPanelVM.SetGospelSubmitInFlight(uuid, false);
        }
    }

    /// <summary>
    /// The core stamps the song only once a request id is in hand, so the request carries a copy
    /// holding the attribution and consent time being sent.
    /// </summary>
    private async Task<GospelChangeRequestResult?> SendGospelRequestAsync(GospelSong song, string? sourceAttribution, DateTime consentUtc)
    {
        var r = song.Record;
        var outgoing = new GospelSong(new GospelSongRecord
        {
            Uuid = r.Uuid,
            Number = r.Number,
            Title = r.Title,
            Category = r.Category,
            SyncStatus = r.SyncStatus,
            UpdatedAt = r.UpdatedAt,
            SourceAttribution = string.IsNullOrWhiteSpace(sourceAttribution) ? null! : sourceAttribution.Trim(),
            FinalAmen = r.FinalAmen,
            OriginUuid = r.OriginUuid,
            PendingRequestId = r.PendingRequestId,
            CopyrightConsentAt = consentUtc.ToString("o"),
        }) { Source = song.Source };
        outgoing.Verses.AddRange(song.Verses);
        outgoing.SubVerses.AddRange(song.SubVerses);

        if (GospelRequestSender is { } send) return await send(outgoing);

        var idToken = await AppServices.Auth.GetValidIdTokenAsync();
        if (string.IsNullOrEmpty(idToken))
        {
            Log.Warning("No id token for the gospel registration request of {Uuid}", song.Uuid);
            return null;
        }
        using var api = new ApiClient();
        return await api.SubmitGospelChangeRequestAsync(outgoing, idToken);
    }

    private async Task<MyChangeRequestsResponse?> ReadMyGospelRequestsAsync()
    {
        if (GospelRequestReader is { } read) return await read();

        var idToken = await AppServices.Auth.GetValidIdTokenAsync();
        if (string.IsNullOrEmpty(idToken)) return null;
        using var api = new ApiClient();
        return await api.GetMyChangeRequestsAsync(idToken);
    }

    /// <summary>
    /// Reads the caller's requests and settles the local songs holding a request id (an open
    /// request): a rejected pending song goes back to its state before the request, a rejected
    /// song no longer pending is only reported; both are told in one notice. An approval of a song
    /// already merged closes its request; a pending one waits for the server list to bring it
    /// (<see cref="ContentPanelViewModel.ReconcilePendingGospels"/>). Call on the UI thread.
    /// </summary>
    public async Task RefreshGospelRequestOutcomesAsync()
    {
        await _gospelOutcomeGate.WaitAsync();
        try
        {
            var response = await ReadMyGospelRequestsAsync();
            if (response is not { Result: true, Data: { } items })
            {
                Log.Information("Gospel request outcomes are not available");
                return;
            }

            var statuses = new Dictionary<int, GospelChangeRequestStatus>();
            foreach (var item in items)
                statuses[item.Id] = new GospelChangeRequestStatus(item.Id, item.Status, item.RequestType, item.ReviewComment);

            var openRequests = ContentPanelVM.GospelList
                .Where(s => s.Source == GospelSource.Local && !IsGospelSubmitInFlight(s.Uuid))
                .ToList();
            var plan = GospelRequestOutcomePlan.Build(openRequests, statuses);
            if (plan.IsEmpty) return;

            var server = ContentPanelVM.GospelServerSongs();
            var authoritative = ContentPanelVM.IsGospelServerSetAuthoritative;
            var rejected = new List<GospelRejectedRequest>();

            foreach (var song in plan.RevertRejected)
            {
                var review = ReviewOf(song, statuses);
                if (!RevertRejectedGospel(song)) continue;
                var state = GospelBadgeState.ResolveRevertState(song, ContentPanelVM.FindGospelServerTwin(song, server), authoritative);
                rejected.Add(new GospelRejectedRequest(song, review, state));
            }

            foreach (var song in plan.NotifyRejected)
            {
                var state = StateOf(song, ContentPanelVM.FindGospelServerTwin(song, server), authoritative);
                rejected.Add(new GospelRejectedRequest(song, ReviewOf(song, statuses), state));
                CloseGospelRequest(song);
            }

            foreach (var song in plan.RecordApproved)
            {
                if (song.Record.SyncStatus == GospelBadgeState.Merged)
                {
                    CloseGospelRequest(song);
                }
                else
                {
                    Log.Information("Gospel request for {Uuid} was approved; it merges once the server list has it", song.Uuid);
                }
            }

            ContentPanelVM.RefreshGospelBadges();
            if (rejected.Count > 0)
                NoticeRequested?.Invoke(GospelRejectedRequestNotice.Title, GospelRejectedRequestNotice.BuildBody(rejected));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Refreshing gospel request outcomes failed");
        }
        finally
        {
            _gospelOutcomeGate.Release();
        }
    }

    private static string? ReviewOf(GospelSong song, IReadOnlyDictionary<int, GospelChangeRequestStatus> statuses) =>
        song.TryGetRequestId(out var id) && statuses.TryGetValue(id, out var status) ? status.ReviewComment : null;

    /// <summary>
    /// A rejected create request leaves a local song again; a rejected update request leaves the
    /// merged copy it came from. The request is closed. False (and unchanged) when the save failed.
    /// </summary>
    private static bool RevertRejectedGospel(GospelSong song)
    {
        var previousStatus = song.Record.SyncStatus;
        var previousRequestId = song.Record.PendingRequestId;
        song.Record.SyncStatus = song.PendingRequestType == GospelChangeRequestType.Update
            ? GospelBadgeState.Merged
            : GospelSource.Local.ToString();
        song.Record.PendingRequestId = null;
        if (GospelLocalDb.Upsert(song)) return true;

        song.Record.SyncStatus = previousStatus;
        song.Record.PendingRequestId = previousRequestId;
        Log.Warning("Could not revert rejected gospel song {Uuid}; trying again next time", song.Uuid);
        return false;
    }

    /// <summary>Drops the id of a request whose outcome has been dealt with, so it is dealt with once.</summary>
    private static void CloseGospelRequest(GospelSong song)
    {
        var previousRequestId = song.Record.PendingRequestId;
        song.Record.PendingRequestId = null;
        if (GospelLocalDb.Upsert(song)) return;
        song.Record.PendingRequestId = previousRequestId;
        Log.Warning("Could not close the request of gospel song {Uuid}", song.Uuid);
    }

    /// <summary>The state a rejected song that was no longer pending is left in.</summary>
    private static GospelRejectedRevertState StateOf(GospelSong song, GospelSong? serverTwin, bool serverSetAuthoritative)
    {
        if (song.Record.SyncStatus != GospelBadgeState.Merged) return GospelRejectedRevertState.Local;
        return GospelBadgeState.Resolve(song, serverTwin, serverSetAuthoritative) switch
        {
            GospelBadgeState.MergedDiverged or GospelBadgeState.MergedDivergedLocal
                or GospelBadgeState.MergedDivergedServer or GospelBadgeState.MergedDivergedBoth
                => GospelRejectedRevertState.MergedDiverged,
            GospelBadgeState.MergedRemoved => GospelRejectedRevertState.MergedRemoved,
            GospelBadgeState.Merged when serverTwin is not null => GospelRejectedRevertState.MergedIdentical,
            _ => GospelRejectedRevertState.MergedUnknown,
        };
    }
}
