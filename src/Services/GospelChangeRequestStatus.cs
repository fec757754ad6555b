using System;

namespace EvriTro.Services;

// Id, status, request type and review comment of one of the caller's change requests.
public readonly record struct GospelChangeRequestStatus(int Id, string? Status, string? RequestType, string? ReviewComment)
{
    public const string Pending = "pending";
    public const string Approved = "approved";
    public const string Rejected = "rejected";

    public bool IsRejected => string.Equals(Status, Rejected, StringComparison.Ordinal);
    public bool IsApproved => string.Equals(Status, Approved, StringComparison.Ordinal);
}
