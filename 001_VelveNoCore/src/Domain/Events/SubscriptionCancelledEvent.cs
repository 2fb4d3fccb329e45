namespace VelveNo.Core.Domain.Events;

/// <summary>
/// Event raised when subscription is cancelled (either immediately or at period end)
/// </summary>
public record SubscriptionCancelledEvent(
    int UserId,
    int SubscriptionId,
    string PlanId,
    DateTime EndDate,
    string? Reason,
    DateTime OccurredAt) : SubscriptionEvent(UserId, SubscriptionId, OccurredAt);
