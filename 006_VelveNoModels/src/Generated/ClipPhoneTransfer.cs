/*
 * Tracks one transfer of a clip to a phone: blob name, expected size, creation and expiry times,
 * optional completion time and a link-token hash.
 */
using System;

namespace VelveNo.Models.Generated;

public sealed class ClipPhoneTransfer
{
    public Guid Id { get; set; }

    public int UserId { get; set; }

    public int ClipId { get; set; }

    public string BlobName { get; set; } = string.Empty;

    public long ExpectedSizeBytes { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime ExpiresAtUtc { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    /// <summary>
    /// Starts out null despite its non-nullable type, so it must be assigned before any code reads
    /// it.
    /// </summary>
    public byte[] LinkTokenHash { get; set; } = null!;
}
