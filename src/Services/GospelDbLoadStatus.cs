namespace EvriTro.Services;

/// <summary>
/// Outcome of loading the gospel database, which can fail and is distinct from a
/// genuinely empty table.
/// </summary>
public enum GospelDbLoadStatus
{
    /// <summary>The database file does not exist yet (normal first run).</summary>
    Missing,

    /// <summary>The file exists but could not be read.</summary>
    Failed,

    /// <summary>Read succeeded; the table may still be empty.</summary>
    Loaded,
}
