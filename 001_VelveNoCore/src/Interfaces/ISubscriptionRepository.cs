using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces
{
    /// <summary>
    /// Several lookups return "active" rows, but they differ on whether a cancel-at-period-end
    /// tenure or a past-due one counts. Pick the one that matches the caller.
    /// </summary>
    public interface ISubscriptionRepository : IRepository<Subscription>
    {
        /// <summary>
        /// Keyed by the sequential user id.
        /// </summary>
        Task<Subscription?> GetActiveSubscriptionByUserIdAsync(int userId);
        /// <summary>Active subscription for a public user GUID—including one still running
        /// through <c>CancelAtPeriodEnd</c>. Lets the account page show what the user
        /// paid for until they actually leave, not merely until they clicked cancel.</summary>
        Task<Subscription?> GetActiveSubscriptionByUserGuidAsync(Guid userGuid);
        /// <summary>Latest Active/PastDue/Paused subscription for a public user GUID, INCLUDING a scheduled
        /// cancellation still running through its paid window. Backend-only peer of
        /// <see cref="GetActiveSubscriptionByUserGuidAsync"/>: use it for an ADMIN RETENTION action (e.g.
        /// waiving a support invoice) that must see a cancel-at-period-end tenure, not the purchase/upgrade
        /// flows that must reject one. Never exposed for self-service deletion blocking or Pro entitlement.</summary>
        Task<Subscription?> GetActiveOrPastDueSubscriptionByUserGuidAsync(Guid userGuid);
        /// <summary>The internal sequential-id peer of <see cref="GetActiveOrPastDueSubscriptionByUserGuidAsync"/>:
        /// the same find-then-act path <c>UpdateSubscriptionAsync</c>/<c>PauseSubscriptionAsync</c> use, so a
        /// caller that holds the SEQUENTIAL user id (the authenticated actor, an admin's resolved target) can reach
        /// the cancel-at-period-end tenure a retention action must see, without faking a GUID. Never exposed for
        /// self-service deletion blocking or Pro entitlement.</summary>
        Task<Subscription?> GetActiveOrPastDueSubscriptionByUserIdAsync(int userId);

        /// <summary>("subscription_to_fix" auto-detection) The user's most-recently-updated
        /// subscription that still anchors a BILLING RELATIONSHIP a support invoice would need — an
        /// attached Stripe customer (<c>StripeCustomerId</c> IS NOT NULL) in a non-terminal-blank
        /// status (<c>active</c>/<c>past_due</c>/<c>paused</c>, or <c>canceled</c> whose period has not
        /// yet ended). Neither this backend nor the frontend treats <c>canceled</c> ALONE as Pro, so a
        /// departed user with no other live row genuinely surfaces nothing rather than wrongly blocking
        /// the support invoice. Backend-only; distinct from the GUID/ID lifecycle reads above.</summary>
        Task<Subscription?> GetCurrentBillingSubscriptionByUserGuidAsync(Guid userGuid);
        /// <summary>
        /// True when the user has ever been attached to a Stripe customer through a
        /// <c>Stripe</c>-origin subscription (<c>stripe_customer_id IS NOT NULL</c>). The
        /// paid-customer signal: Beta and support-comp rows carry no Stripe fields, so an
        /// admin-granted plan never counts here. Bounds the invoice lifecycle's scan set and
        /// keeps the Stripe invoice-status probe off every account that never paid.
        /// </summary>
        Task<bool> HasEverBeenPaidCustomerAsync(int userId);
        /// <summary>
        /// Returns every row, ended ones included.
        /// </summary>
        Task<IEnumerable<Subscription>> GetSubscriptionHistoryByUserIdAsync(int userId);
        /// <summary>Full subscription history (every ended and active row) for a public user GUID. Backend-only:
        /// backs the admin surface that reports whether a scheduled cancellation is waitable, not a self-service path.</summary>
        Task<IEnumerable<Subscription>> GetSubscriptionHistoryByUserGuidAsync(Guid userGuid);
        /// <summary>
        /// Returns the subscription in force at that timestamp, or null when there was none.
        /// </summary>
        Task<Subscription?> GetSubscriptionAtTimeAsync(int userId, DateTime timestamp);
        /// <summary>
        /// Returns null for an unknown Stripe id.
        /// </summary>
        Task<Subscription?> GetByStripeSubscriptionIdAsync(string stripeSubscriptionId);
        /// <summary>
        /// Returns subscriptions whose pending change takes effect at the given date.
        /// </summary>
        Task<IEnumerable<Subscription>> GetSubscriptionsWithPendingChangesAsync(DateTime effectiveDate);
        Task<IEnumerable<Subscription>> GetExpiringSubscriptionsAsync(DateTime expiryDate);
        /// <summary>
        /// Records a pending plan change to be applied later.
        /// </summary>
        Task UpdatePendingChangeAsync(int subscriptionId, string? pendingPlanId, DateTime effectiveDate, string changeType);
        /// <summary>
        /// Clears the pending change after it has been applied or withdrawn.
        /// </summary>
        Task ClearPendingChangeAsync(int subscriptionId);
    }
}
