using VelveNo.Core.Contracts.Entitlements;
using System.ComponentModel.DataAnnotations;

namespace VelveNo.Core.Contracts.Subscriptions;

/// <summary>DTO for cancellation request.</summary>
public sealed class CancelSubscriptionDto
{
    /// <summary>
    /// Null is allowed and means no reason given; any other value must be one of the five codes
    /// exactly, in lower case.
    /// </summary>
    [MaxLength(32)]
    [RegularExpression("^(cost|not_using|missing_features|technical_issues|other)$")]
    public string? ReasonCode { get; init; }
}

/// <summary>DTO for a paid invoice (for billing screens).</summary>
public class InvoiceSummaryDto
{
    public string Number { get; set; } = string.Empty;
    public DateTime PaidAtUtc { get; set; }
    public decimal AmountPaid { get; set; }
    /// <summary>
    /// Currency defaults to USD only when none is set, so AmountPaid is read in this currency.
    /// </summary>
    public string Currency { get; set; } = "USD";
    public string? HostedInvoiceUrl { get; set; }
    public string? InvoicePdfUrl { get; set; }
}

/// <summary>Plan catalog item DTO for GET /subscriptions/plans.</summary>
public sealed class PlanCatalogItemDto
{
    public PlanId PlanId { get; init; }
    public string PlanName { get; init; } = string.Empty;
    public decimal MonthlyPrice { get; init; }
    /// <summary>
    /// Null when the plan has no yearly price; YearlyDiscount is then expected to be null as well.
    /// </summary>
    public decimal? YearlyPrice { get; init; }
    public int? YearlyDiscount { get; init; }
    public string Description { get; init; } = string.Empty;
    public EntitlementsCapsDto Caps { get; init; } = new();
    public string[] Features { get; init; } = Array.Empty<string>();
    public bool? PopularTag { get; init; }
    public string? Badge { get; init; }
}

/// <summary>Plan catalog response DTO for GET /subscriptions/plans.</summary>
public sealed class PlanCatalogDto
{
    public PlanCatalogItemDto[] Plans { get; init; } = Array.Empty<PlanCatalogItemDto>();
}

/// <summary>Subscription DTO for GET /subscriptions/me and POST /subscriptions/changePlan responses.</summary>
public sealed class SubscriptionDto
{
    public int SubscriptionId { get; init; }
    public PlanId PlanId { get; init; }
    public Enums.SubscriptionStatus Status { get; init; }
    /// <summary>
    /// Defaults to "monthly" when nothing else is set.
    /// </summary>
    public string BillingInterval { get; init; } = "monthly";
    public DateTime StartDateUtc { get; init; }
    public DateTime? EndDateUtc { get; init; }
    public bool CancelAtPeriodEnd { get; init; }
    public string? StripeSubscriptionId { get; init; }
    /// <summary>
    /// The three pending fields describe one scheduled change and are expected to be set or cleared
    /// together.
    /// </summary>
    public PlanId? PendingPlanId { get; init; }
    public DateTime? PendingChangeEffectiveDate { get; init; }
    public Enums.PendingChangeType? PendingChangeType { get; init; }
    public DateTime? GracePeriodEndsUtc { get; init; }
    public bool IsComplimentary { get; init; }
}

/// <summary>Result of ChangePlanAsync, carrying subscription plus optional payment confirmation.</summary>
public sealed class ChangePlanResultDto
{
    public SubscriptionDto Subscription { get; init; } = new SubscriptionDto();
    /// <summary>Present when the Stripe invoice requires client-side payment confirmation (SCA). Null otherwise.</summary>
    public PaymentConfirmationDto? PaymentConfirmation { get; init; }
}

/// <summary>Payment confirmation DTO for SCA-requiring Stripe operations.</summary>
public sealed class PaymentConfirmationDto
{
    /// <summary>
    /// Carries the plan the confirmation is for, so the client can finish the change after SCA
    /// without keeping its own state.
    /// </summary>
    public PlanId TargetPlanId { get; init; }
    public bool RequiresAction { get; init; }
    public string? ClientSecret { get; init; }
    public DateTime? ExpiresAtUtc { get; init; }
}

/// <summary>DTO for changing subscription plan with financial settlement.</summary>
public sealed class ChangePlanDto
{
    /// <summary>
    /// Required does nothing for a non-nullable enum, since an absent value binds to Free (0),
    /// which passes.
    /// </summary>
    [Required(ErrorMessage = "New plan ID is required")]
    public PlanId NewPlanId { get; set; }
}

/// <summary>DTO for purchase verification request.</summary>
public sealed class VerifyPurchaseDto
{
    [Required(ErrorMessage = "Subscription ID is required")]
    public string SubscriptionId { get; set; } = string.Empty;
}

/// <summary>DTO for purchase verification response. Carries Verified + PlanId so the UI knows which plan was purchased.</summary>
public sealed class PurchaseVerificationDto
{
    public bool Verified { get; init; }
    public string Status { get; init; } = string.Empty;
    public string? PlanId { get; init; }
    /// <summary>
    /// Amount in the currency's minor units, for example 999 for 9.99 in a two-decimal currency.
    /// </summary>
    public long? AmountMinorUnits { get; init; }
    public string? Currency { get; init; }

    /// <summary>
    /// Builds a failed result that carries only a status; PlanId, amount and currency stay null.
    /// </summary>
    public static PurchaseVerificationDto Unverified(string status) =>
        new() { Verified = false, Status = status };
}

/// <summary>Request DTO for creating Stripe Customer Portal session (for payment method management).</summary>
public sealed class CreateCustomerPortalSessionDto
{
    /// <summary>
    /// Checked only for URL shape, not for host, so callers choose where the portal returns to.
    /// </summary>
    [Required(ErrorMessage = "Return URL is required")]
    [Url(ErrorMessage = "Return URL must be a valid URL")]
    public string ReturnUrl { get; set; } = string.Empty;
}

/// <summary>Proration calculation response DTO for preview before plan change.</summary>
public sealed class ProrationPreviewDto
{
    public decimal ProratedAmount { get; init; }
    public int DaysRemaining { get; init; }
    public DateTime EffectiveDate { get; init; }
    public string Description { get; init; } = string.Empty;
}

/// <summary>Sync response DTO for POST /subscriptions/sync.</summary>
public sealed class SyncResultDto
{
    public int SubscriptionsSynced { get; init; }
    public SubscriptionDto? CurrentSubscription { get; init; }
}

/// <summary>DTO for creating subscription intent (Stripe PaymentIntent or SetupIntent).</summary>
public sealed class CreateSubscriptionIntentDto
{
    /// <summary>
    /// Required has no effect on the non-nullable PlanId; a missing value becomes Free.
    /// </summary>
    [Required(ErrorMessage = "Plan ID is required")]
    public PlanId PlanId { get; set; }

    /// <summary>Payment country, as a two-letter code.</summary>
    [RegularExpression("^[A-Za-z]{2}$", ErrorMessage = "Country must be a two-letter code")]
    public string? Country { get; set; }

    /// <summary>
    /// Limits only the length; the format is not checked here.
    /// </summary>
    [StringLength(16)]
    public string? PostalCode { get; set; }
}

/// <summary>
/// Response from the intent endpoint, carrying the client secret plus the amount
/// the payment element will collect.
/// </summary>
public sealed class SubscriptionIntentDto
{
    public string SubscriptionId { get; init; } = string.Empty;
    public string ClientSecret { get; init; } = string.Empty;

    /// <summary>
    /// Amount and currency stay null while RequiresLocation is true, because no country is known to
    /// price against.
    /// </summary>
    public long? AmountMinorUnits { get; init; }
    public string? Currency { get; init; }

    /// <summary>True when the plan is paid but no country was supplied to charge
    /// against, so no amount can be displayed yet.</summary>
    public bool RequiresLocation { get; init; }

    public string? Country { get; init; }
    public string? PostalCode { get; init; }

    /// <summary>Tax on the plan price.</summary>
    public long? TaxMinorUnits { get; init; }

    /// <summary>What will be charged today.</summary>
    public long? TotalMinorUnits { get; init; }
}
