namespace VelveNo.Core.Domain.Events;

/// <summary>
/// A downgrade or cancel was scheduled to take effect at period end, on <see cref="EffectiveDate"/>.
/// </summary>
public record PendingChangeScheduledEvent(
    int UserId,
    int SubscriptionId,
    string ChangeType,
    string NewPlanId,
    DateTime EffectiveDate,
    DateTime OccurredAt) : SubscriptionEvent(UserId, SubscriptionId, OccurredAt);

/// <summary>
/// A scheduled change was cancelled before it took effect.
/// </summary>
public record PendingChangeCancelledEvent(
    int UserId,
    int SubscriptionId,
    DateTime OccurredAt) : SubscriptionEvent(UserId, SubscriptionId, OccurredAt);
