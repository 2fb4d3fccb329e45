namespace VelveNo.Core.Domain.Events;

/// <summary>
/// Event raised when a cancelled subscription is reactivated before it expires
/// </summary>
public record SubscriptionReactivatedEvent(
    int UserId,
    int SubscriptionId,
    string PlanId,
    DateTime OccurredAt) : SubscriptionEvent(UserId, SubscriptionId, OccurredAt);
