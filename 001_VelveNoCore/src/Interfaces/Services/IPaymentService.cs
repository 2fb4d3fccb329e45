namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Wraps Stripe customer, subscription, payment-method and invoice calls.
/// </summary>
public interface IPaymentService
{
    /// <summary>
    /// Create or get existing Stripe customer.
    /// knownCustomerId: a customer id already assigned to this user, reused before creating a new customer.
    /// </summary>
    Task<CustomerDto> CreateOrGetCustomerAsync(int userId, string email, string firebaseUid, string? name = null, string? knownCustomerId = null);
    
    /// <summary>
    /// Get customer by Stripe ID
    /// </summary>
    Task<CustomerDto?> GetCustomerAsync(string stripeCustomerId);

    /// <summary>Re-sync the Stripe-side customer record's email.</summary>
    Task UpdateCustomerEmailAsync(string stripeCustomerId, string email);

    /// <summary>
    /// Whether Stripe may compute tax for a Checkout Session.
    /// </summary>
    bool AutomaticTaxEnabled { get; }

    /// <summary>
    /// Writes the customer's tax location (country + postal code) on the Stripe customer.
    /// </summary>
    Task<TaxLocationResult> SetCustomerTaxLocationAsync(
        string customerId, string country, string postalCode);

    /// <summary>
    /// Confirms the Stripe Price is the expected monthly recurring price before checkout.
    /// </summary>
    Task ValidateMonthlyPriceAsync(string priceId);

    /// <summary>
    /// Create subscription. paymentMethodId null defers payment to a later card confirmation.
    /// </summary>
    Task<StripeSubscriptionDto> CreateSubscriptionAsync(string customerId, string priceId, string? paymentMethodId = null,
        string? idempotencyKey = null, bool automaticTax = false);
    
    /// <summary>
    /// Update subscription (upgrade/downgrade).
    /// immediate = false schedules the change for the period end.
    /// </summary>
    Task<StripeSubscriptionDto> UpdateSubscriptionAsync(string subscriptionId, string newPriceId, bool immediate = true);

    /// <summary>
    /// The subscription's pending plan change, or null when there is none.
    /// </summary>
    Task<PendingPlanChangeDto?> GetPendingPlanChangeAsync(string subscriptionId);

    /// <summary>
    /// Discards only a pending downgrade schedule.
    /// </summary>
    Task<bool> DiscardPendingPlanChangeAsync(string subscriptionId);

    /// <summary>
    /// Releases an active subscription schedule.
    /// </summary>
    Task<bool> ReleaseScheduledChangeAsync(string subscriptionId);

    /// <summary>
    /// Returns null when the subscription has no scheduled plan change.
    /// </summary>
    Task<ScheduledPlanChangeDto?> GetScheduledPlanChangeAsync(string subscriptionId);

    /// <summary>
    /// Cancel subscription
    /// </summary>
    Task<StripeSubscriptionDto> CancelSubscriptionAsync(string subscriptionId, bool immediately = false);

    /// <summary>
    /// Create complimentary subscription.
    /// </summary>
    Task<StripeSubscriptionDto> CreateComplimentarySubscriptionAsync(string customerId, string priceId, string grantedBy, DateTime? endsAtUtc = null, string? offer = null);
    
    /// <summary>
    /// Reactivate canceled subscription
    /// </summary>
    Task<StripeSubscriptionDto> ReactivateSubscriptionAsync(string subscriptionId);
    
    /// <summary>
    /// List subscriptions for a customer
    /// </summary>
    Task<List<StripeSubscriptionDto>> ListSubscriptionsForCustomerAsync(string customerId, string status = "active");

    /// <summary>
    /// Get payment methods for a customer
    /// </summary>
    Task<IEnumerable<PaymentMethodDto>> GetPaymentMethodsAsync(string customerId);
    
    /// <summary>
    /// Attach payment method to customer
    /// </summary>
    Task<PaymentMethodDto> AttachPaymentMethodAsync(string customerId, string paymentMethodId);
    
    /// <summary>
    /// Detach payment method
    /// </summary>
    Task<bool> DetachPaymentMethodAsync(string paymentMethodId);
    
    /// <summary>
    /// Set default payment method
    /// </summary>
    Task<PaymentMethodDto> SetDefaultPaymentMethodAsync(string customerId, string paymentMethodId);

    /// <summary>
    /// Get invoices for a customer
    /// </summary>
    Task<IEnumerable<InvoiceDto>> GetInvoicesAsync(string customerId, int limit = 10);

    /// <summary>
    /// Preview proration for plan change
    /// </summary>
    Task<ProrationPreview> PreviewProrationAsync(string subscriptionId, string newPriceId);

    /// <summary>
    /// Create a customer portal session for the customer.
    /// </summary>
    Task<CustomerPortalSessionDto> CreateCustomerPortalSessionAsync(string customerId, string returnUrl);

    /// <summary>
    /// Get a subscription by its Stripe ID.
    /// </summary>
    Task<StripeSubscriptionDto> GetSubscriptionAsync(string subscriptionId);
}
