namespace EvriTro.Models;

/// <summary>
/// Snapshot of a rejected request awaiting the local user's ack:
/// the reviewer's comment plus the state the local copy was left in.
/// </summary>
public readonly record struct GospelRejectedRequest(GospelSong Song, string? ReviewComment, GospelRejectedRevertState RevertState);

/// <summary>
/// Resting state of the local copy that imported a rejected request.
/// An unknown divergence collapses to <see cref="MergedUnknown"/>.
/// </summary>
public enum GospelRejectedRevertState
{
    Local,
    MergedDiverged,
    MergedIdentical,
    MergedRemoved,
    /// <summary>
    /// Fallback for a divergence that can't be determined, so every revert still has a defined
    /// state.
    /// </summary>
    MergedUnknown,
}

/// <summary>
/// The two terminal states of a gospel song request.
/// </summary>
public static class GospelRequestOutcomes
{
    /// <summary>
    /// Exact lowercase literals; only these two mark a request as finished.
    /// </summary>
    public const string Approved = "approved";
    public const string Rejected = "rejected";
}
