using EvriTro.Models;

namespace EvriTro.Services;

/// <summary>
/// Result of a single ask of the server for the file manifest:
/// whether the ask itself succeeded, and what it had to say.
/// 
/// The two facts are deliberately separate. A successful ask that
/// carried no manifest still counts as the gospel list being current;
/// a manifest without a gospel entry does not.
/// </summary>
public readonly record struct UpdateCheckOutcome( bool Succeeded, UpdateCheckData? Update )
{
    /// <summary>
    /// A failed ask is never current, even with a manifest, and a null Files counts as a missing
    /// gospel entry.
    /// </summary>
    public bool GospelConfirmedCurrent =>
        Succeeded && ( Update is null || ( Update.Files?.Gospel is { } gospel && !gospel.NeedsUpdate ) );
}
