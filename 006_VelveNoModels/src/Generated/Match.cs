/*
 * Represents one recorded match for a user, identified by both an int Id and a MatchGuid. It holds
 * the game, lobby, map and mode details, SR before and after, the result, input device,
 * first-frame timestamps, JSON settings and telemetry, duration, scores and a starred flag. Clips,
 * engagements, goal outcomes, raw details, files, metrics, shares and storage objects hang off it
 * as collections. It also has at most one MatchAnalysis and at most one MatchAnalysisSummary.
 */
using System;
using System.Collections.Generic;

namespace VelveNo.Models.Generated;

public class Match
{
    public int Id { get; set; }

    public Guid MatchGuid { get; set; }

    public DateTime StartTime { get; set; }

    public int UserId { get; set; }

    public string? ExternalMatchId { get; set; }

    public string? Game { get; set; }

    public string? LobbyType { get; set; }

    public int? StartingSr { get; set; }

    public int? EndingSr { get; set; }

    public string? MapName { get; set; }

    public string? GameMode { get; set; }

    public string? ModeId { get; set; }

    public string? ModeVariant { get; set; }

    public string? PrivateMatchClass { get; set; }

    public string? PrivateGameCode { get; set; }

    public bool? EndedByHost { get; set; }

    public int? LobbyBots { get; set; }

    public string? MatchResult { get; set; }

    public string? InputType { get; set; }

    public string? ControllerName { get; set; }

    public long? FirstFrameTimestampWgc { get; set; }

    public long? FirstFrameTimestampController { get; set; }

    public string? RecordingSettingsJson { get; set; }

    public string? TelemetryJson { get; set; }

    public string? AvailableInsights { get; set; }

    public int? DurationMs { get; set; }

    public int? OpposingTeamScore { get; set; }

    public int? TeamScore { get; set; }

    public bool IsStarred { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Nullable while UpdatedAtUtc is not, so code reading the creation time must handle null.
    /// </summary>
    public DateTime? CreatedAtUtc { get; set; }

    /// <summary>
    /// Every collection starts as an empty list on a new instance, so callers can add children
    /// without a null check.
    /// </summary>
    public virtual ICollection<Clip> Clips { get; set; } = new List<Clip>();

    public virtual ICollection<Engagement> Engagements { get; set; } = new List<Engagement>();

    public virtual ICollection<GoalOutcome> GoalOutcomes { get; set; } = new List<GoalOutcome>();

    /// <summary>
    /// Each single child stays null until it is assigned or loaded.
    /// </summary>
    public virtual MatchAnalysis? MatchAnalysis { get; set; }

    public virtual MatchAnalysisSummary? MatchAnalysisSummary { get; set; }

    public virtual ICollection<MatchDetailRaw> MatchDetailRaws { get; set; } = new List<MatchDetailRaw>();

    public virtual ICollection<MatchFile> MatchFiles { get; set; } = new List<MatchFile>();

    public virtual ICollection<MatchMetric> MatchMetrics { get; set; } = new List<MatchMetric>();

    public virtual ICollection<MatchShare> MatchShares { get; set; } = new List<MatchShare>();

    public virtual ICollection<StorageObject> StorageObjects { get; set; } = new List<StorageObject>();

    /// <summary>
    /// Initialized with null!, so it is null on a new Match until assigned or loaded.
    /// </summary>
    public virtual User User { get; set; } = null!;
}
