/*
 * A user's subscription with its plan, status, billing interval, Stripe ids, current period, a
 * possible pending plan change, a grace period and a dunning episode, plus its payment history.
 * SubscriptionLifecycleEvent logs named events on a subscription, each with its plan, an optional
 * target plan, a reason, cause and source, and a Stripe invoice id.
 */
using System;
using System.Collections.Generic;

namespace VelveNo.Models.Generated;

public partial class Subscription
{
    public int Id { get; set; }

    public int UserId { get; set; }

    /// <summary>
    /// FK to the SubscriptionPlans table and should be joined on PlanId
    /// </summary>
    public string PlanId { get; set; } = null!;

    public string Status { get; set; } = null!;

    public DateTime StartDateUtc { get; set; }

    public DateTime EndDateUtc { get; set; }

    public string BillingInterval { get; set; } = null!;

    public string? StripeCustomerId { get; set; }

    public string? StripeSubscriptionId { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    public string? PendingPlanId { get; set; }

    public DateTime? PendingChangeEffectiveDate { get; set; }

    public string? PendingChangeType { get; set; }

    public DateTime CurrentPeriodStart { get; set; }

    public DateTime CurrentPeriodEnd { get; set; }

    public bool? CancelAtPeriodEnd { get; set; }

    public Guid UserGuid { get; set; }
    
    public DateTime? LastStripeEventAtUtc { get; set; }
    public DateTime? GracePeriodEndsUtc { get; set; }
    /// <summary>
    /// SubscriptionLifecycleEvent carries a DunningEpisodeId of the same nullable Guid type.
    /// </summary>
    public Guid? DunningEpisodeId { get; set; }

    public bool IsComplimentary { get; set; }

    public virtual ICollection<PaymentHistory> PaymentHistories { get; set; } = new List<PaymentHistory>();

    public virtual User User { get; set; } = null!;
}

public sealed class SubscriptionLifecycleEvent
{
    /// <summary>
    /// Each event gets its own Guid when constructed.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public int UserId { get; set; }
    public int SubscriptionId { get; set; }
    public string EventName { get; set; } = string.Empty;
    public string PlanId { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; }
    public DateTime? EffectiveAtUtc { get; set; }
    public string? TargetPlanId { get; set; }
    public string? ReasonCode { get; set; }
    /// <summary>
    /// Initialized with null!, so it stays null until assigned even though it is declared
    /// non-nullable.
    /// </summary>
    public string Cause { get; set; } = null!;
    public Guid? DunningEpisodeId { get; set; }
    /// <summary>
    /// Defaults to "account_command" when the creator sets no other source.
    /// </summary>
    public string Source { get; set; } = "account_command";
    public string? StripeInvoiceId { get; set; }
    public Subscription Subscription { get; set; } = default!;
}
