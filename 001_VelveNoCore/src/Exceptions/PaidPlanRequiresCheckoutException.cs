namespace VelveNo.Core.Exceptions;

/// <summary>
/// A plan change targeted a paid tier directly: paid tiers are only ever reached through
/// checkout - the hand-off for an existing subscription, or a fresh checkout for an account without
/// one - never as a direct plan change.
/// </summary>
/// <param name="planId">The requested plan id; never null.</param>
public sealed class PaidPlanRequiresCheckoutException(string planId)
    : InvalidOperationException($"The {planId} plan starts through checkout, not a plan change.")
{
    /// <summary>The requested paid plan id.</summary>
    public string PlanId { get; } = planId;
}
