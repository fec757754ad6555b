namespace EvriTro.ViewModels;

/// <summary>
/// Result of asking the server to register a local gospel song (see <see cref="GospelSubmitCore"/>).
/// </summary>
public enum GospelSubmitOutcome
{
    /// <summary>The song is not a plain local song (server song, pending, merged, or already sending).</summary>
    Ineligible,
    /// <summary>The song has no title or no verses.</summary>
    Incomplete,
    /// <summary>The request or the local save of its result failed; the song is unchanged.</summary>
    Failed,
    /// <summary>The request was accepted; the song is pending with its request id.</summary>
    Success,
}
