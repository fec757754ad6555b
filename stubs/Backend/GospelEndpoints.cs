// Stand-in for the real backend's gospel-song change requests (submit, own list, review); not the real service.
using System.Text.Json.Serialization;
using EvriTro.Models;
using EvriTro.Services;

/// <summary>
/// Change requests kept in memory for this run. Submitting and listing one's own requests need a
/// bearer id token issued by <see cref="AuthEndpoints"/>; the reviewer's list and review calls are
/// open, since the stand-in listens on 127.0.0.1 only. Approving writes the song into gospel.db.
/// </summary>
public static class GospelEndpoints
{
    private const string Pending = "pending";
    private const string Approved = "approved";
    private const string Rejected = "rejected";

    private static readonly object Gate = new();
    private static readonly List<ChangeRequest> Requests = new();
    private static int _lastId;

    public static void MapGospelEndpoints(this WebApplication app, DatabaseFiles files)
    {
        app.MapPost("/api/gospel/requests", (HttpRequest request, GospelChangeRequestBody body) =>
        {
            if (AuthEndpoints.UidFromBearer(request) is not { } uid)
                return Failure("sign-in required", StatusCodes.Status401Unauthorized);
            if (Validate(body) is { } problem)
                return Failure(problem, StatusCodes.Status400BadRequest);

            ChangeRequest created;
            lock (Gate)
            {
                created = new ChangeRequest(++_lastId, uid, body, DateTime.UtcNow);
                Requests.Add(created);
            }
            app.Logger.LogInformation("Gospel request {Id} ({Type}) from {Uid}: {Title} [{Uuid}]",
                created.Id, body.RequestType, uid, body.Title, body.Uuid);
            return Results.Json(new GospelChangeRequestResponse
            {
                Result = true,
                Data = new GospelChangeRequestCreated { Id = created.Id },
            });
        });

        app.MapGet("/api/gospel/requests/mine", (HttpRequest request) =>
        {
            if (AuthEndpoints.UidFromBearer(request) is not { } uid)
                return Failure("sign-in required", StatusCodes.Status401Unauthorized);

            lock (Gate)
            {
                return Results.Json(new MyChangeRequestsResponse
                {
                    Result = true,
                    Data = Requests.Where(r => r.Uid == uid).Select(r => new MyChangeRequestItem
                    {
                        Id = r.Id,
                        Status = r.Status,
                        RequestType = r.Body.RequestType,
                        ReviewComment = r.ReviewComment,
                    }).ToList(),
                });
            }
        });

        // The reviewer's view of every request, to find the id to review.
        app.MapGet("/api/gospel/requests", () =>
        {
            lock (Gate)
            {
                return Results.Json(new
                {
                    result = true,
                    data = Requests.Select(r => new
                    {
                        id = r.Id,
                        status = r.Status,
                        request_type = r.Body.RequestType,
                        uuid = r.Body.Uuid,
                        number = r.Body.Number,
                        title = r.Body.Title,
                        submitted_by = AuthEndpoints.DisplayNameOf(r.Uid) ?? r.Uid,
                        submitted_at = r.SubmittedAtUtc.ToString("o"),
                        review_comment = r.ReviewComment,
                    }).ToList(),
                });
            }
        });

        app.MapPost("/api/gospel/requests/{id:int}/review", (int id, ReviewBody body) =>
        {
            if (body.Status is not (Approved or Rejected))
                return Failure("status must be \"approved\" or \"rejected\"", StatusCodes.Status400BadRequest);

            lock (Gate)
            {
                var found = Requests.FirstOrDefault(r => r.Id == id);
                if (found is null)
                    return Failure($"no request {id}", StatusCodes.Status404NotFound);
                if (found.Status != Pending)
                    return Failure($"request {id} is already {found.Status}", StatusCodes.Status409Conflict);

                // The song is written before the status changes, so a failed write leaves the
                // request pending.
                if (body.Status == Approved)
                    files.WriteGospelSong(found.Body);
                found.Status = body.Status;
                found.ReviewComment = string.IsNullOrWhiteSpace(body.Comment) ? null : body.Comment.Trim();
                app.Logger.LogInformation("Gospel request {Id} {Status}; data version {Version}",
                    id, found.Status, files.LatestVersion);
                return Results.Json(new { result = true, data = new { id, status = found.Status, latest_version = files.LatestVersion } });
            }
        });
    }

    private static string? Validate(GospelChangeRequestBody body)
    {
        if (body.RequestType is not (GospelChangeRequestTypes.Create or GospelChangeRequestTypes.Update))
            return "request_type must be \"create\" or \"update\"";
        if (string.IsNullOrWhiteSpace(body.Uuid))
            return "uuid is required";
        if (string.IsNullOrWhiteSpace(body.Title))
            return "title is required";
        if (body.Verses.Count == 0 || body.Verses.Any(v => string.IsNullOrWhiteSpace(v.Verse)))
            return "verses need a label each";
        if (body.Verses.Select(v => v.Verse).Distinct().Count() != body.Verses.Count)
            return "verse labels must be unique";
        return null;
    }

    private static IResult Failure(string message, int status)
        => Results.Json(new { result = false, message }, statusCode: status);

    private sealed class ChangeRequest(int id, string uid, GospelChangeRequestBody body, DateTime submittedAtUtc)
    {
        public int Id { get; } = id;
        public string Uid { get; } = uid;
        public GospelChangeRequestBody Body { get; } = body;
        public DateTime SubmittedAtUtc { get; } = submittedAtUtc;
        public string Status { get; set; } = Pending;
        public string? ReviewComment { get; set; }
    }

    public sealed class ReviewBody
    {
        [JsonPropertyName("status")] public string? Status { get; set; }
        [JsonPropertyName("comment")] public string? Comment { get; set; }
    }
}
