/*
 * Mutable record of one payment by a user, optionally tied to a subscription, holding amount,
 * status and Stripe payment and invoice identifiers.
 */
namespace VelveNo.Core.Interfaces;

public class PaymentHistory
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public int? SubscriptionId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// Currency falls back to USD when a caller leaves it unset.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public string Type { get; set; } = string.Empty;
    public string? StripePaymentIntentId { get; set; }
    public string? StripeInvoiceId { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? Description { get; set; }
    public DateTime? PaidAtUtc { get; set; }
    public string? BillingReason { get; set; }
    public string? StripePriceId { get; set; }
    public string? InvoicePlanId { get; set; }
    /// <summary>
    /// Start and end of the billed service period; each stays null when not supplied.
    /// </summary>
    public DateTime? ServicePeriodStartUtc { get; set; }
    public DateTime? ServicePeriodEndUtc { get; set; }
    public int? InvoiceMetadataVersion { get; set; }
    public DateTime? PaidEntitlementObservedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
