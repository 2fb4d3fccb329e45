using System;
using System.Linq;

namespace VelveNo.Core.Models
{
    /// <summary>
    /// The outcome of an immediate plan change, whether server-side or client-confirmed.
    /// </summary>
    public sealed class PlanChangeResult
    {
        /// <summary>
        /// The customer's single subscription record, reflecting the targeted plan.
        /// </summary>
        public required SubscriptionModel Subscription { get; init; }

        /// <summary>
        /// Non-null when the change requires additional payment the server can't complete
        /// on its own (e.g. SCA challenge) — the client completes payment, then calls
        /// ConfirmPlanChange to verify rather than racing a webhook.
        /// </summary>
        public PlanChangePayment? PendingPayment { get; init; }
    }

    /// <summary>
    /// The target plan and client-side payment details for a plan change that still needs payment.
    /// </summary>
    public sealed class PlanChangePayment
    {
        public required string TargetPlanId { get; init; }

        /// <summary>
        /// True when Stripe requires client action to finish authorizing this immediate
        /// proration charge. This maps to Stripe's own incomplete-subscription statuses;
        /// the server does not approximate SCA from failed invoice statuses.
        /// </summary>
        public bool RequiresCustomerAction { get; init; }

        /// <summary>
        /// Publishable-key branded client handle from Stripe's PaymentIntent. It must
        /// never be confused with a PaymentIntent ID or the platform's secret Stripe key.
        /// </summary>
        public string? ClientSecret { get; init; }
        /// <summary>
        /// Null leaves no expiry stated. Any value given is in UTC.
        /// </summary>
        public DateTime? ExpiresAtUtc { get; init; }
    }
}
