/*
 * Per user, game, map and mode: match count, wins, losses, and optional averages for K/D, reaction
 * time and centering.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class UserMapStat
{
    public int UserId { get; set; }

    public string Game { get; set; } = null!;

    public string MapName { get; set; } = null!;

    // Use Scope ('all' | 'ranked' | 'casual')
    public string Mode { get; set; } = null!;

    public int MatchesPlayed { get; set; }

    public int Wins { get; set; }

    public int Losses { get; set; }
    /// <summary>
    /// Nullable, unlike UserStat.AvgKd, so a map row may have no K/D average.
    /// </summary>
    public decimal? AvgKd { get; set; }

    public int? AvgReactionMs { get; set; }

    public decimal? AvgCentering { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
