namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Customer DTO
    /// </summary>
    public class CustomerDto
    {
        /// <summary>
        /// Stripe customer id, not the local user id.
        /// </summary>
        public string Id { get; set; } = string.Empty;

        public string Email { get; set; } = string.Empty;

        public string? Name { get; set; }

        /// <summary>
        /// Null when the customer has no default payment method, for example before any card is
        /// saved.
        /// </summary>
        public string? DefaultPaymentMethodId { get; set; }

        public DateTime Created { get; set; }

        /// <summary>
        /// ISO 3166-1 alpha-2 code from Stripe (e.g. "DE", "US").
        /// </summary>
        /// <remarks>
        /// Surfaces <c>CustomerAddress.Country</c> for the Stripe Payment Element's
        /// BillingAddressCollection.Auto (locale-aware required fields). Schweiz customers
        /// otherwise see "invalid country code" inline errors on a minimal email-only form.
        /// </remarks>
        public string? Country { get; set; }

        /// <summary>
        /// Postcode used as the default <c>zipCode</c> in the Payment Element's
        /// billing form. Populated only when the customer's billing address already exists.
        /// </summary>
        public string? PostalCode { get; set; }
    }

    /// <summary>
    /// Subscription DTO
    /// </summary>
    public class StripeSubscriptionDto
    {
        public string Id { get; set; } = string.Empty;

        public string CustomerId { get; set; } = string.Empty;

        /// <summary>
        /// Stripe status string such as PastDue or Incomplete; the "Pay invoice" path depends on
        /// those values.
        /// </summary>
        public string Status { get; set; } = string.Empty;

        public string PriceId { get; set; } = string.Empty;

        /// <summary>
        /// Billing period bounds as reported by Stripe; a renewal moves both forward.
        /// </summary>
        public DateTime CurrentPeriodStart { get; set; }

        public DateTime CurrentPeriodEnd { get; set; }

        /// <summary>
        /// True means the subscription stays active until CurrentPeriodEnd and then ends; CancelAt
        /// and CanceledAt can still be null.
        /// </summary>
        public bool CancelAtPeriodEnd { get; set; }

        /// <summary>
        /// Scheduled end time, distinct from CanceledAt, which records when cancellation was
        /// requested.
        /// </summary>
        public DateTime? CancelAt { get; set; }

        public DateTime? CanceledAt { get; set; }

        /// <summary>
        /// Stripe Invoice ID of the latest (current) invoice. Used to look up the
        /// matching invoice row so the UI can offer "Pay invoice"
        /// on PastDue/Incomplete subscriptions.
        /// </summary>
        public string? LatestInvoiceId { get; set; }

        /// <summary>
        /// Stripe <c>client_secret</c> of the latest invoice's PaymentIntent.
        /// </summary>
        /// <remarks>
        /// Stripe only returns this when the latest invoice requires payment action
        /// (e.g. 3DS challenge on Incomplete subscriptions). Surfaced so the
        /// <c>/payment</c> reactivate page can mount the Payment Element and complete
        /// the 3DS challenge in one shot — without it the user gets a "congratulations
        /// but nothing to pay" dead end.
        /// </remarks>
        public string? ClientSecret { get; set; }

        /// <summary>
        /// Total amount in minor currency units (cents for USD/EUR) of the latest
        /// invoice <b>pre-tax</b> (subtotal), so the reactivate page can render the
        /// same "X CHF excl. tax" summary as registration.
        /// </summary>
        public long? AmountMinorUnits { get; set; }

        /// <summary>
        /// ISO 4217 currency code for <see cref="AmountMinorUnits"/>.
        /// </summary>
        public string? Currency { get; set; }

        /// <summary>
        /// Tax portion of the latest invoice in minor units (cents), shown on the
        /// reactivate page the same way registration does. Backed by Stripe's
        /// <c>invoice.tax</c>.
        /// </summary>
        public long? TaxMinorUnits { get; set; }

        /// <summary>
        /// Final tax-inclusive total in minor units (cents). Mirrors registration's
        /// <c>totalMinorUnits</c>. Backed by Stripe's <c>invoice.total</c>.
        /// </summary>
        public long? TotalMinorUnits { get; set; }

        /// <summary>
        /// Pending PaymentIntent-based plan change awaiting customer 3DS, if any.
        /// </summary>
        public PendingPlanChangeDto? PendingPlanChange { get; set; }
    }

    /// <summary>
    /// DTO for a pending PaymentIntent-based plan change awaiting 3DS confirmation
    /// (1.0.1-beta, Stripe SCA compliance). The frontend uses
    /// <see cref="ClientSecret"/> with Stripe's Payment Element to drive the 3DS
    /// challenge; resumption commits the target Price to Stripe.
    /// </summary>
    public class PendingPlanChangeDto
    {
        /// <summary>
        /// Price the subscription moves to only after the customer completes the 3DS challenge.
        /// </summary>
        public string? TargetPriceId { get; set; }

        /// <summary>
        /// After this time the pending change can no longer be resumed.
        /// </summary>
        public DateTime? ExpiresAt { get; set; }

        /// <summary>
        /// When false, ClientSecret may be null and no Payment Element is needed.
        /// </summary>
        public bool RequiresCustomerAction { get; set; }

        /// <summary>
        /// Client secret that lets the browser confirm the PaymentIntent; keep it scoped to the
        /// owning customer.
        /// </summary>
        public string? ClientSecret { get; set; }
    }

    /// <summary>
    /// DTO for a downgrade deferred to the next renewal boundary (1.0.1-beta). The
    /// <see cref="TargetPriceId"/> takes effect when <see cref="EffectiveAt"/> elapses,
    /// at which point the background effector applies it with
    /// <c>proration_behavior = none</c>.
    /// </summary>
    public class ScheduledPlanChangeDto
    {
        /// <summary>
        /// Applied without proration, so the customer pays the new price only from EffectiveAt.
        /// </summary>
        public string TargetPriceId { get; set; } = string.Empty;

        public DateTime EffectiveAt { get; set; }
    }
}
