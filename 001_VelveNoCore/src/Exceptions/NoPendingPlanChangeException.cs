namespace VelveNo.Core.Exceptions;

/// <summary>
/// The subscription has no scheduled plan change to promote into a live checkout -
/// the hand-off link is stale, already used, or the change was removed.
/// </summary>
public sealed class NoPendingPlanChangeException : InvalidOperationException
{
    /// <summary>
    /// Carries the internal integer id, unlike the plan exceptions that carry the public GUID.
    /// </summary>
    public NoPendingPlanChangeException(int subscriptionId)
        : base($"Subscription {subscriptionId} has no scheduled plan change")
    {
        SubscriptionId = subscriptionId;
    }

    /// <summary>The subscription that was looked up.</summary>
    public int SubscriptionId { get; }
}
