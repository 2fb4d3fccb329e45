namespace VelveNo.Core.Domain.Events;

/// <summary>
/// Event raised when subscription period ends and is not renewed
/// </summary>
public record SubscriptionExpiredEvent(
    int UserId,
    int SubscriptionId,
    string PlanId,
    DateTime OccurredAt) : SubscriptionEvent(UserId, SubscriptionId, OccurredAt);
