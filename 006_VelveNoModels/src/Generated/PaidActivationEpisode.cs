/*
 * Records a paid activation on a user's subscription: its kind and plan, when it activated, when
 * assistance is due, when it expires, and when setup or assistance prompts were dismissed or
 * shown.
 */
using System;

namespace VelveNo.Models.Generated;

public sealed class PaidActivationEpisode
{
    /// <summary>
    /// Each new instance gets its own Guid at construction, before any save.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public int UserId { get; set; }

    public int SubscriptionId { get; set; }

    public int? PaymentHistoryId { get; set; }

    public string? StripeInvoiceId { get; set; }

    public string Kind { get; set; } = string.Empty;

    public string ActivationPlanId { get; set; } = string.Empty;

    public DateTime ActivatedAtUtc { get; set; }

    public DateTime AssistanceDueAtUtc { get; set; }

    public DateTime ExpiresAtUtc { get; set; }

    public DateTime? SetupDismissedAtUtc { get; set; }

    public DateTime? AssistanceDismissedAtUtc { get; set; }

    public DateTime? AssistanceShownAtUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
