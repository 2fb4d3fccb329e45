using System;

namespace VelveNo.Models.Generated;

public partial class PlayerProfile
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Game { get; set; } = null!;

    /// <summary>The version of the data. Lets the client know what they&apos;re looking at</summary>
    public int SchemaVersion { get; set; }

    /// <summary>The match that (most recently) changed the profile data</summary>
    public string? UpdatedFromMatch { get; set; }

    /// <summary>The time of when the actual profile was updated.</summary>
    public DateTime? ProfileUpdatedAtUtc { get; set; }

    /// <summary>The number of matches that were taken into account for the profile file</summary>
    public int? MatchesSeen { get; set; }

    /// <summary>The total size the profile uses</summary>
    public int SizeBytes { get; set; }

    /// <summary>This points to where we keep the profile.</summary>
    public string BlobName { get; set; } = null!;

    public DateTime CreatedAtUtc { get; set; }

    /// <summary>UpdatedAtUtc is the time of when the record was updated in the database.</summary>
    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Nullable here, unlike MatchShare.RowVersion, and it is not hidden from JSON.
    /// </summary>
    public byte[]? RowVersion { get; set; }

    public virtual User User { get; set; } = null!;
}
