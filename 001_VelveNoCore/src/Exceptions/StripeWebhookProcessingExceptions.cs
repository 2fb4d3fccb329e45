namespace VelveNo.Core.Exceptions;

/// <summary>
/// Base for the processing failures that aren't a valid-but-inactionable event - the API's
/// single webhook-exception catch logs them as processor bugs or unmapped events (the
/// contract parts ARCHITECTURE.md states for the actionable types).
/// </summary>
public abstract class StripeWebhookProcessingException(string message)
    : InvalidOperationException(message);

/// <summary>
/// No local user matches the event's Stripe customer id (ARCHITECTURE.md's webhook processor
/// contract pins this type by name).
/// </summary>
public sealed class StripeCustomerNotFoundException(
    string stripeCustomerId,
    string stripeSubscriptionId)
    : StripeWebhookProcessingException(
        $"User not found for Stripe customer {stripeCustomerId} in subscription {stripeSubscriptionId}");

/// <summary>
/// The customer id resolved to no user here, and no user holds that email - or the only
/// holders hold a different customer id. The customer exists in Stripe, so this is a valid
/// event for ANOTHER environment sharing this Stripe account: the host's dispatcher skips it
/// (no retry - the owner acts on it), deliberately separate from
/// StripeCustomerNotFoundException, which no-user-in-an-actionable-event means in the processor.
/// </summary>
public sealed class StripeCustomerUnknownToEnvironmentException : InvalidOperationException
{
    /// <summary>
    /// The reason is put only into the message; just the customer id is kept as a property for
    /// callers to branch on.
    /// </summary>
    public StripeCustomerUnknownToEnvironmentException(string stripeCustomerId, string reason)
        : base($"Stripe customer {stripeCustomerId} belongs to no user in this environment ({reason})")
    {
        StripeCustomerId = stripeCustomerId;
    }

    /// <summary>The Stripe customer id that belongs to no user here.</summary>
    public string StripeCustomerId { get; }
}

/// <summary>
/// No local subscription holds the event's Stripe subscription id (ARCHITECTURE.md's webhook
/// processor contract pins this type by name).
/// </summary>
public sealed class StripeSubscriptionNotFoundException(
    string stripeSubscriptionId,
    string stripeInvoiceId)
    : StripeWebhookProcessingException(
        $"No local subscription for Stripe subscription {stripeSubscriptionId} (invoice {stripeInvoiceId})");

/// <summary>
/// The event carries a Stripe price id this environment's configuration maps to no plan
/// (ARCHITECTURE.md's webhook processor contract pins this type by name).
/// </summary>
public sealed class StripeUnknownPriceException(
    string priceId,
    string stripeSubscriptionId)
    : StripeWebhookProcessingException(
        $"Unknown Stripe price {priceId} in subscription {stripeSubscriptionId}");
