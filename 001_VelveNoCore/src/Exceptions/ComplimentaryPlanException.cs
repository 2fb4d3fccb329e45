namespace VelveNo.Core.Exceptions;

/// <summary>
/// The impersonal subscription is admin-granted at no cost - with no <c>stripe_subscription_id</c>
/// Stripe never learns of it - so the subscription cannot be amended in its current state.
/// The message is the routes' mapping boundary (HttpExceptionMapper null-or-empty
/// gate), so the API surfaces the remediation - it is changed from Admin - instead of a generic
/// failure.
/// </summary>
/// <param name="subscriptionReference">The subscription's public GUID, for the log line.</param>
public sealed class ComplimentaryPlanException(string subscriptionReference)
    : InvalidOperationException(
        $"Subscription {subscriptionReference} is complimentary; its plan is changed from Admin")
{
    /// <summary>The machine-readable code on the API's problem-details body.</summary>
    public const string ProblemCode = "complimentary_plan";

    /// <summary>The subscription's public GUID.</summary>
    public string SubscriptionReference { get; } = subscriptionReference;
}
