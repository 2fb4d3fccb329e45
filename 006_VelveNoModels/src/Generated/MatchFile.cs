/*
 * Describes one file attached to a match by role: an optional blob name, size, SHA-256 checksum
 * and duration, an uploaded flag, and creation and update times.
 */
using System;

namespace VelveNo.Models.Generated;

public class MatchFile
{
    public int Id { get; set; }

    public int MatchId { get; set; }

    public string Role { get; set; } = null!;

    public string? BlobName { get; set; }

    public long? SizeBytes { get; set; }

    public string? ChecksumSha256 { get; set; }

    public bool IsUploaded { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public int? DurationMs { get; set; }

    public virtual Match Match { get; set; } = null!;
}
