using System;

namespace VelveNo.Models.Generated;

public partial class StorageObject
{
    public long Id { get; set; }

    /// <summary>The user who owns the storage object</summary>
    public int UserId { get; set; }

    /// <summary>
    /// The match id that the storage object belongs to.
    /// Will be empty for other type of storage records, such as profiles
    /// </summary>
    public int? MatchId { get; set; }

    /// <summary>is it a video or a profile</summary>
    public string Role { get; set; } = null!;

    /// <summary>
    /// Defaults to "Library", the same default as UploadReservation.StorageClass.
    /// </summary>
    public string StorageClass { get; set; } = "Library";

    public string BlobName { get; set; } = null!;

    /// <summary>
    /// A long, so objects larger than 2 GB fit.
    /// </summary>
    public long SizeBytes { get; set; }

    public string? ChecksumSha256 { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? LastAccessUtc { get; set; }

    public DateTime? ExpiresAtUtc { get; set; }

    public virtual Match? Match { get; set; }

    public virtual User User { get; set; } = null!;
}
