using System;
using System.ComponentModel.DataAnnotations;
using VelveNo.Policies;

namespace VelveNo.Core.Models
{
    // =============================================
    // SUBSCRIPTION MODELS
    // =============================================

    public class SubscriptionModel
    {
        /// <summary>
        /// A single subscription row for one user. Status and PlanId are free strings, and only
        /// "active" counts in IsActive.
        /// </summary>
        public int Id { get; set; }
        public Guid UserGuid { get; set; }
        public string PlanId { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public DateTime StartDateUtc { get; set; }
        public DateTime? EndDateUtc { get; set; }
        public bool CancelAtPeriodEnd { get; set; }
        public string? StripeSubscriptionId { get; set; }
        public string? StripeCustomerId { get; set; }
        
        // Plan change tracking
        public string? PendingPlanId { get; set; }
        public DateTime? PendingChangeEffectiveDate { get; set; }
        public string? PendingChangeType { get; set; }

        // Payment Grace Period
        public DateTime? GracePeriodEndsUtc { get; set; }

        /// <summary>
        /// Support-granted access: grants tier-based entitlements with no payment.
        /// Stripe-reconciliation skips these rows unless they already have a
        /// Stripe subscription id; if one is linked later, webhooks/invoices are
        /// reconciled against this local row rather than suspended as "orphaned".
        /// Complimentary is duration-bound; use enterprise for lifetime access.
        /// </summary>
        public bool IsComplimentary { get; set; }

        public DateTime CreatedAtUtc { get; set; }
        public DateTime UpdatedAtUtc { get; set; }

        /// <summary>
        /// Active means the status is exactly "active", compared case-sensitively, and the end date
        /// is either unset or still in the future. Grace periods and the complimentary flag play no
        /// part here.
        /// </summary>
        public bool IsActive()
        {
            return Status == "active" && 
                   (EndDateUtc == null || EndDateUtc > DateTime.UtcNow);
        }

        public bool HasPendingChange()
        {
            // A pending change needs both a target plan and an effective date. Either one alone
            // does not count as pending.
            return !string.IsNullOrEmpty(PendingPlanId) && PendingChangeEffectiveDate.HasValue;
        }
    }

    public class SubscriptionMetricsModel
    {
        public int TotalMonthsSubscribed { get; set; }
        public decimal TotalSpent { get; set; }
        public string CurrentPlan { get; set; } = string.Empty;
        public DateTime? MemberSince { get; set; }
    }


    public class CreateSubscriptionModel
    {
        public string PlanId { get; set; } = string.Empty;
        /// <summary>
        /// Only "monthly" and "annual" are intended values; nothing here enforces that.
        /// </summary>
        public string BillingInterval { get; set; } = "monthly"; // "monthly" or "annual"
        public string? PaymentMethodId { get; set; }
    }
}
