/*
 * Per user, game and scope totals of matches, kills, deaths and assists, with a required average
 * K/D and optional accuracy, reaction and time-to-kill averages.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class UserStat
{
    public int UserId { get; set; }

    public string Game { get; set; } = null!;

    // Use Scope ('all' | 'ranked' | 'casual')
    public string Scope { get; set; } = null!;

    public int MatchesPlayed { get; set; }

    public int Kills { get; set; }

    public int Deaths { get; set; }

    public int Assists { get; set; }

    public decimal AvgKd { get; set; }

    public decimal? AvgAccuracyPct { get; set; }

    public int? AvgReactionMs { get; set; }

    public int? AvgTtkms { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
