using System;
using System.Collections.Generic;
using EvriTro.Models;

namespace EvriTro.Services;

/// <summary>
/// Partitions a user's still-open change requests by their server-published
/// outcome, so an acknowledgement refresh can route each to the right piece of
/// UI state instead of a single "your change was resolved" banner.
/// </summary>
/// <remarks>
/// The routing depends on BOTH the outcome and whether the local row is still
/// pending. A rejection of a pending row is reverted; a rejection of a row that
/// is no longer pending is only reported to the user.
/// </remarks>
public sealed record GospelRequestOutcomePlan(
    // Rejected while still pending: revert the row and tell the user.
    IReadOnlyList<GospelSong> RevertRejected,
    // Rejected while no longer pending: leave the row untouched and tell the user.
    IReadOnlyList<GospelSong> NotifyRejected,
    IReadOnlyList<GospelSong> RecordApproved)
{
    public static readonly GospelRequestOutcomePlan Empty = new(
        Array.Empty<GospelSong>(), Array.Empty<GospelSong>(), Array.Empty<GospelSong>());

    public bool IsEmpty => RevertRejected.Count == 0 && NotifyRejected.Count == 0 && RecordApproved.Count == 0;

    /// <summary>
    /// Partitions the still-open requests by their server-published outcome.
    /// Requests with no outcome, or whose outcome the server has not published
    /// yet, are deliberately left in no bucket — an undecided request is not a
    /// decided one.
    /// </summary>
    public static GospelRequestOutcomePlan Build(
        IEnumerable<GospelSong> openRequests,
        IReadOnlyDictionary<int, GospelChangeRequestStatus> statusesById)
    {
        if (openRequests == null || statusesById == null) return Empty;

        var revert = new List<GospelSong>();
        var notify = new List<GospelSong>();
        var approved = new List<GospelSong>();
        foreach (GospelSong song in openRequests)
        {
            if (!song.TryGetRequestId(out int requestId)) continue;
            if (!statusesById.TryGetValue(requestId, out GospelChangeRequestStatus status)) continue;

            if (status.IsRejected)
            {
                (song.Record.SyncStatus == "Pending"
                        ? revert
                        : notify).Add(song);
                continue;
            }

            if (status.IsApproved)
            {
                approved.Add(song);
            }
        }

        return new GospelRequestOutcomePlan(revert, notify, approved);
    }
}
