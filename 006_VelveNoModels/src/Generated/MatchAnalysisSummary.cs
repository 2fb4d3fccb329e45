/*
 * Holds per-match summary statistics keyed by MatchId. These are kills, deaths, assists, accuracy,
 * primary weapon, reaction and time-to-kill figures, bullets, headshots, centering and
 * sprint-death averages, degraded metrics JSON, end reason, and team, bot and wager player counts.
 */
using System;

namespace VelveNo.Models.Generated;

public class MatchAnalysisSummary
{
    public int MatchId { get; set; }

    /// <summary>
    /// Every statistic is nullable; MatchId and UpdatedAtUtc are the only non-nullable values
    /// besides the Match reference.
    /// </summary>
    public int? DurationMs { get; set; }

    public int? Kills { get; set; }

    public int? Deaths { get; set; }

    public int? Assists { get; set; }

    public decimal? AccuracyPct { get; set; }

    public string? PrimaryWeapon { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public int? EngagementCount { get; set; }

    public int? AvgReactionTimeMs { get; set; }

    public int? MedianReactionTimeMs { get; set; }

    public int? AvgTimeToKillMs { get; set; }

    public int? BulletsFired { get; set; }

    public int? BulletsHit { get; set; }

    public int? Headshots { get; set; }

    public decimal? AvgCenteringScore { get; set; }

    public decimal? AvgDeathsWhileSprintingPct { get; set; }

    public string? DegradedMetricsJson { get; set; }

    public string? MatchEndReason { get; set; }

    public int? OwnTeamPlayers { get; set; }

    public int? EnemyTeamPlayers { get; set; }

    public int? LobbyBots { get; set; }

    public int? WagerPlayers { get; set; }

    public virtual Match Match { get; set; } = null!;
}
