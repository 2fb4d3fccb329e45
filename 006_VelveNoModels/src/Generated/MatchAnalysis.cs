/*
 * Tracks the analysis of one match, keyed by MatchId. It records whether the match was eligible at
 * record time and under which rule, plus the request, quota reservation, start and completion
 * times. It also holds the pipeline version, status, error, output checksum, results blob name,
 * attempt count and attempt id. Several JSON payloads carry the review, telemetry, positions and
 * coach output.
 */
using System;

namespace VelveNo.Models.Generated;

public class MatchAnalysis
{
    public int MatchId { get; set; }

    public bool EligibleAtRecord { get; set; }

    public string EligibilityRule { get; set; } = null!;

    public DateTime? RequestedAtUtc { get; set; }

    public DateTime? QuotaReservedAtUtc { get; set; }

    public DateTime? StartedAtUtc { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    public string PipelineVersion { get; set; } = null!;

    public string Status { get; set; } = null!;

    public string? ErrorMessage { get; set; }

    public string? OutputsChecksum { get; set; }

    public string? ResultsBlobName { get; set; }

    public bool? TriggeredByFreeShare { get; set; }

    public int AttemptCount { get; set; }

    public Guid? AttemptId { get; set; }

    public string? ReviewJson { get; set; }

    public string? ReviewSummaryJson { get; set; }

    public string? TelemetryJson { get; set; }

    public string? PositionsJson { get; set; }

    public string? CoachReviewJson { get; set; }

    public string? CoachOverviewJson { get; set; }

    public DateTime? CoachOverviewStartedAtUtc { get; set; }

    public virtual Match Match { get; set; } = null!;
}
