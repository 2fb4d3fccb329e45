/*
 * Keeps local subscriptions in step with Stripe, either by resyncing one subscription id,
 * standalone or inside an already-open mutation, or by handling webhook payloads.
 */
namespace VelveNo.Core.Interfaces.Services;

public interface IStripeSubscriptionSyncService
{
    Task SyncSubscriptionFromStripeAsync(string stripeSubscriptionId, CancellationToken ct = default);

    /// <summary>
    /// Resyncs one subscription within an already-open mutation.
    /// </summary>
    Task SyncSubscriptionWithinMutationAsync(string stripeSubscriptionId, CancellationToken ct = default);

    /// <summary>
    /// Payloads are typed as object; subscription handlers also receive the event's creation time,
    /// which invoice handlers do not.
    /// </summary>
    Task HandleSubscriptionCreatedAsync(object subscription, DateTime eventCreatedUtc, CancellationToken ct = default);
    Task HandleSubscriptionUpdatedAsync(object subscription, DateTime eventCreatedUtc, CancellationToken ct = default);
    Task HandleSubscriptionDeletedAsync(object subscription, DateTime eventCreatedUtc, CancellationToken ct = default);
    Task HandleInvoicePaymentSucceededAsync(object invoice, CancellationToken ct = default);
    Task HandleInvoicePaymentFailedAsync(object invoice, CancellationToken ct = default);
}
