/*
 * A tier assigned to a user for one game, with its source, optional evidence stored as JSON text,
 * and assignment and update times.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class UserAssignedTier
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Game { get; set; } = null!;

    public string TierId { get; set; } = null!;

    public string Source { get; set; } = null!;

    public string? EvidenceJson { get; set; }

    public DateTime AssignedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public virtual User User { get; set; } = null!;
}
