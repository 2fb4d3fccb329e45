/*
 * A user's current and peak SR for a game, with when and from which source it was last observed,
 * and an optional confidence.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class UserGameRank
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Game { get; set; } = null!;

    public int CurrentSr { get; set; }

    public int PeakSr { get; set; }

    public DateTime LastObservedUtc { get; set; }

    public string LastObservedSource { get; set; } = null!;

    public double? LastConfidence { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public virtual User User { get; set; } = null!;
}
