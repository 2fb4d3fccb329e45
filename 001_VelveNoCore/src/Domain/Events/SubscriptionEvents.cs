namespace VelveNo.Core.Domain.Events;

/// <summary>
/// Base class for subscription domain events
/// </summary>
public abstract record SubscriptionEvent(
    int UserId,
    int SubscriptionId,
    DateTime OccurredAt
);

/// <summary>
/// Event raised when a new subscription is created
/// </summary>
public record SubscriptionCreatedEvent(
    int UserId,
    int SubscriptionId,
    string PlanId,
    DateTime StartDate,
    DateTime OccurredAt
) : SubscriptionEvent(UserId, SubscriptionId, OccurredAt);

/// <summary>
/// Event raised when a subscription is upgraded
/// </summary>
public record SubscriptionUpgradedEvent(
    int UserId,
    int SubscriptionId,
    string OldPlanId,
    string NewPlanId,
    decimal ProratedAmount,
    DateTime OccurredAt
) : SubscriptionEvent(UserId, SubscriptionId, OccurredAt);

/// <summary>
/// Event raised when a subscription is downgraded
/// </summary>
public record SubscriptionDowngradedEvent(
    int UserId,
    int SubscriptionId,
    string OldPlanId,
    string NewPlanId,
    DateTime EffectiveDate,
    DateTime OccurredAt
) : SubscriptionEvent(UserId, SubscriptionId, OccurredAt);
