using System;

namespace VelveNo.WindowsApp.Data.Models;

/// <summary>
/// Local bookkeeping row for one recorded file belonging to a match.
/// </summary>
public class LocalMatchFile
{
    public int Id { get; set; }

    // FK to LocalMatch.MatchGuid; there is no navigation property.
    public Guid MatchGuid { get; set; }

    /// <summary>
    /// Unique per MatchGuid together with the match, so a role appears once for each match.
    /// </summary>
    public string Role { get; set; } = string.Empty;

    /// <summary>
    /// Compared using NOCASE collation, so values that differ only in case count as equal in
    /// queries.
    /// </summary>
    public string LocalPath { get; set; } = string.Empty;

    public string? BlobName { get; set; }

    public long? SizeBytes { get; set; }
    public string? ChecksumSha256 { get; set; }
    public int? DurationMs { get; set; }

    // Library-copy marker; defaults to true.
    public bool IsLibraryCopy { get; set; } = true;

    public bool IsUploaded { get; set; }

    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
