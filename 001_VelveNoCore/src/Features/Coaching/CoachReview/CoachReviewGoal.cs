namespace VelveNo.Core.Features.Coaching.CoachReview;

/// <summary>
/// A snapshot of a goal confirmed at analysis time, so the coach review knows what a
/// chosen pick was aimed at. The MetricId is carried alongside so a rename or deletion of the current goal can't strand the selection.
/// </summary>
public sealed record CoachReviewGoal(int GoalId, string MetricId);
