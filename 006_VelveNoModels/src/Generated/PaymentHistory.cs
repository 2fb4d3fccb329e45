/*
 * One payment by a user, optionally tied to a subscription. It holds a decimal amount with a
 * currency string, type and status, Stripe payment intent, invoice and price ids, billing reason,
 * the invoice's plan and service period, and when a paid entitlement was observed.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class PaymentHistory
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public int? SubscriptionId { get; set; }

    public decimal Amount { get; set; }

    public string Currency { get; set; } = null!;

    public string Type { get; set; } = null!;

    public string Status { get; set; } = null!;

    public string? StripePaymentIntentId { get; set; }

    public string? StripeInvoiceId { get; set; }

    public string? Description { get; set; }

    public DateTime? PaidAtUtc { get; set; }

    public DateTime? CreatedAtUtc { get; set; }

    public string? BillingReason { get; set; }

    public string? StripePriceId { get; set; }

    public string? InvoicePlanId { get; set; }

    public DateTime? ServicePeriodStartUtc { get; set; }

    public DateTime? ServicePeriodEndUtc { get; set; }

    public int? InvoiceMetadataVersion { get; set; }

    public DateTime? PaidEntitlementObservedAtUtc { get; set; }

    /// <summary>
    /// Nullable to match SubscriptionId, so a payment may exist without a subscription.
    /// </summary>
    public virtual Subscription? Subscription { get; set; }

    public virtual User User { get; set; } = null!;
}
