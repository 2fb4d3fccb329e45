namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One persisted goal_outcomes row, trimmed to the fields PersonalBests reads.
/// </summary>
public sealed record GoalOutcomeLite(Guid MatchGuid, string MetricId, string Outcome)
{
    /// <summary>
    /// State is required, so every row must set it at construction alongside the positional fields.
    /// </summary>
    public required string State { get; init; }
}
