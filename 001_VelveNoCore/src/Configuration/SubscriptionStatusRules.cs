using VelveNo.Models.Generated;

namespace VelveNo.Core.Configuration;

/// <summary>
/// The shared meaning of a Stripe subscription status.
///
/// Two different questions get asked, and they are not the same:
///
///   - LIVE in Stripe - the subscription still occupies a slot and still bills.
///     past_due and unpaid are live: the account owes the invoice.
///
///   - ACTIVE - the status is exactly active. past_due and unpaid are NOT this.
/// </summary>
public static class SubscriptionStatusRules
{
    /// <summary>
    /// The comparison ignores case, so "Active" from a store also matches.
    /// </summary>
    public const string Active = "active";
    public const string PastDue = "past_due";

    /// <summary>
    /// Every status that means Stripe is billing an account for a period.
    /// </summary>
    public static readonly IReadOnlyList<string> LiveInStripeStatuses = new[]
    {
        Active,
        "trialing",
        PastDue,
        "unpaid",
        "paused",
    };

    /// <summary>
    /// A null status is never live. past_due, unpaid and paused count as live even though they are
    /// not active.
    /// </summary>
    public static bool IsLiveInStripe(string? status)
        => status is not null && LiveInStripeStatuses.Contains(status, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A delinquent subscription Stripe is still dunning and the account still owns.
    /// </summary>
    public static bool IsPastDue(Subscription? subscription)
        => subscription is not null
           && string.Equals(subscription.Status, PastDue, StringComparison.OrdinalIgnoreCase);

    /// <summary>A subscription whose Stripe status is active.</summary>
    public static bool IsActive(Subscription? subscription)
        => subscription is not null
           && string.Equals(subscription.Status, Active, StringComparison.OrdinalIgnoreCase);
}
