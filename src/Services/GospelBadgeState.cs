using EvriTro.Models;

namespace EvriTro.Services;

// Badge resolution for gospel songs: for local songs the stored SyncStatus word is
// refined by the pending request's request_type and, for merged copies, by how the
// copy compares with its server twin.
public static class GospelBadgeState
{
    // A pending local song; PendingUpdate when its pending request is an Update.
    public const string Pending = "Pending";
    public const string PendingUpdate = "PendingUpdate";
    // A merged copy with no divergence from its server twin (or no twin to compare).
    public const string Merged = "Merged";
    // Divergence that could not be attributed to either side.
    public const string MergedDiverged = "MergedDiverged";
    // Divergence attributed to the local copy alone.
    public const string MergedDivergedLocal = "MergedDivergedLocal";
    // Divergence attributed to the server alone.
    public const string MergedDivergedServer = "MergedDivergedServer";
    // Both sides diverged.
    public const string MergedDivergedBoth = "MergedDivergedBoth";
    // A merged copy missing from an authoritative server set.
    public const string MergedRemoved = "MergedRemoved";

    public static GospelRejectedRevertState ResolveRevertState(GospelSong song, GospelSong? serverTwin, bool serverSetAuthoritative)
    {
        if (song.PendingRequestType != GospelChangeRequestType.Update)
        {
            return GospelRejectedRevertState.Local;
        }

        return Resolve(song, serverTwin, serverSetAuthoritative) switch
        {
            MergedDiverged or MergedDivergedLocal or MergedDivergedServer or MergedDivergedBoth
                => GospelRejectedRevertState.MergedDiverged,
            MergedRemoved => GospelRejectedRevertState.MergedRemoved,
            Merged when serverTwin is not null => GospelRejectedRevertState.MergedIdentical,
            _ => GospelRejectedRevertState.MergedUnknown,
        };
    }

    // serverTwin/serverSetAuthoritative are only meaningful for a locally merged copy
    // (song.Source == Local, SyncStatus == "Merged"); every other case ignores them.
    // A merged copy without a server twin is reported as removed only when
    // serverSetAuthoritative is true.
    public static string Resolve(GospelSong? song, GospelSong? serverTwin, bool serverSetAuthoritative)
    {
        if (song is null) return string.Empty;
        var syncStatus = song.Record.SyncStatus;
        if (song.Source != GospelSource.Local) return syncStatus;
        switch (syncStatus)
        {
            case Pending when song.PendingRequestType != GospelChangeRequestType.Update:
                return Pending;
            case Pending:
                return PendingUpdate;
            case Merged when serverTwin is null:
                return serverSetAuthoritative ? MergedRemoved : Merged;
            case Merged:
                var divergence = GospelMerge.ClassifyDivergence(song, serverTwin, serverSetAuthoritative);
                return divergence switch
                {
                    GospelDivergence.None => Merged,
                    GospelDivergence.LocalOnly => MergedDivergedLocal,
                    GospelDivergence.ServerOnly => MergedDivergedServer,
                    GospelDivergence.Both => MergedDivergedBoth,
                    _ => MergedDiverged,
                };
            default:
                return syncStatus;
        }
    }
}
