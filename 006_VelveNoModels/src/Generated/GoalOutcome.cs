/*
 * Stores one evaluation of a goal against a match. It holds the measured value, state and outcome
 * text, a reason, and a sample count and noun. It also carries a nullable target value and
 * comparator, and a pooled value with its match and sample pool sizes.
 */
using System;

namespace VelveNo.Models.Generated;

public class GoalOutcome
{
    public int Id { get; set; }

    public int GoalId { get; set; }

    public int MatchId { get; set; }

    public double? Value { get; set; }

    /// <summary>
    /// Defaults to an empty string rather than null, unlike the other text fields here.
    /// </summary>
    public string State { get; set; } = string.Empty;

    public string? Outcome { get; set; }

    public string? Reason { get; set; }

    public int? SampleCount { get; set; }

    public string? SampleNoun { get; set; }

    public double? TargetValue { get; set; }

    public string? Comparator { get; set; }

    public double? PooledValue { get; set; }

    public int? PoolMatches { get; set; }

    public int? PoolSamples { get; set; }

    public DateTime EvaluatedAtUtc { get; set; }

    public virtual Goal Goal { get; set; } = null!;

    public virtual Match Match { get; set; } = null!;
}
