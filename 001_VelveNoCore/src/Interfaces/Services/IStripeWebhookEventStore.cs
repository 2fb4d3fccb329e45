/*
 * Tracks Stripe webhook events by id: a claim is taken first, then the event is marked processed,
 * failed with an error, or ignored with a reason.
 */
namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Claim/dedupe backend for Stripe webhook events.
/// </summary>
public interface IStripeWebhookEventStore
{
    Task<StripeWebhookClaim> ClaimAsync(string stripeEventId, string eventType, CancellationToken ct);
    Task MarkProcessedAsync(string stripeEventId, CancellationToken ct);
    Task MarkFailedAsync(string stripeEventId, string error, CancellationToken ct);
    Task MarkIgnoredAsync(string stripeEventId, string reason, CancellationToken ct);
}
