/*
 * JSON shapes for the response that lists the caller's own change requests: a result flag plus an
 * optional data array of items with snake_case property names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvriTro.Services;

// Response body listing the caller's own change requests under "data".
public sealed class MyChangeRequestsResponse
{
    [JsonPropertyName("result")] public bool Result { get; set; }
    /// <summary>
    /// Data is nullable, so a response without a data array deserializes to null rather than to an
    /// empty list.
    /// </summary>
    [JsonPropertyName("data")] public List<MyChangeRequestItem>? Data { get; set; }
}

public sealed class MyChangeRequestItem
{
    [JsonPropertyName("id")] public int Id { get; set; }
    [JsonPropertyName("status")] public string? Status { get; set; }
    [JsonPropertyName("request_type")] public string? RequestType { get; set; }
    [JsonPropertyName("review_comment")] public string? ReviewComment { get; set; }
}
