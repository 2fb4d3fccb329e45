/*
 * Reserves an upload for one user, match and role. It holds a staging key, an optional upload id
 * and part size, the declared byte count, and a storage class defaulting to "Library". It also
 * records creation time, write deadline, completion and expiry.
 */
using System;

namespace VelveNo.Models.Generated;

public sealed class UploadReservation
{
    public Guid UploadSessionId { get; set; }
    public int UserId { get; set; }
    public int MatchId { get; set; }
    public string Role { get; set; } = string.Empty;
    public string StagingKey { get; set; } = string.Empty;
    public string? UploadId { get; set; }
    public long DeclaredBytes { get; set; }
    public long? PartSizeBytes { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime WritableUntilUtc { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public string StorageClass { get; set; } = "Library";
    public DateTime ExpiresAtUtc { get; set; }
}
