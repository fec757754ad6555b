using System.Text.Json.Serialization;

namespace EvriTro.Services;

/// <summary>
/// Body of POST api/db/check: the client's version and the hash of each file it has.
/// A null hash means the file is missing locally, and the server reports that file as differing.
/// </summary>
public sealed class UpdateCheckRequest
{
    [JsonPropertyName("current_version")] public string? CurrentVersion { get; set; }
    [JsonPropertyName("bible_hash")] public string? BibleHash { get; set; }
    [JsonPropertyName("hymn_hash")] public string? HymnHash { get; set; }
    [JsonPropertyName("newsong_hash")] public string? NewsongHash { get; set; }
    [JsonPropertyName("gospel_hash")] public string? GospelHash { get; set; }
}

// Answer of api/db/check in the API envelope {"result", "data"}.
public sealed class UpdateCheckResponse
{
    [JsonPropertyName("result")] public bool Result { get; set; }
    [JsonPropertyName("data")] public UpdateCheckData? Data { get; set; }
}

public sealed class UpdateCheckData
{
    [JsonPropertyName("has_update")] public bool HasUpdate { get; set; }
    [JsonPropertyName("latest_version")] public string LatestVersion { get; set; } = string.Empty;
    [JsonPropertyName("files")] public UpdateCheckFiles? Files { get; set; }
}

/// <summary>
/// One entry per database file. A missing entry counts as "no update" for that file.
/// </summary>
public sealed class UpdateCheckFiles
{
    [JsonPropertyName("bible")] public UpdateFileInfo? Bible { get; set; }
    [JsonPropertyName("hymn")] public UpdateFileInfo? Hymn { get; set; }
    [JsonPropertyName("newsong")] public UpdateFileInfo? Newsong { get; set; }
    [JsonPropertyName("gospel")] public UpdateFileInfo? Gospel { get; set; }
}

/// <summary>
/// Path is relative to the API host (e.g. "api/db/files/krv.db"); Hash is the lowercase hex
/// SHA-256 of the file the path serves.
/// </summary>
public sealed class UpdateFileInfo
{
    [JsonPropertyName("needs_update")] public bool NeedsUpdate { get; set; }
    [JsonPropertyName("path")] public string? Path { get; set; }
    [JsonPropertyName("hash")] public string? Hash { get; set; }
}

/// <summary>
/// Byte progress of one download. TotalBytes is null when the server sent no Content-Length,
/// and Percent (0–100) is then null too.
/// </summary>
public readonly record struct DownloadProgress(long BytesReceived, long? TotalBytes)
{
    public double? Percent => TotalBytes is { } total && total > 0
        ? Math.Min(100.0, BytesReceived * 100.0 / total)
        : null;
}
