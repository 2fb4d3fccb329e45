namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Payment method DTO
    /// </summary>
    public class PaymentMethodDto
    {
        public string Id { get; set; } = string.Empty;

        public string Type { get; set; } = string.Empty;

        public string? Brand { get; set; }

        /// <summary>
        /// Only the last four digits are held; the full card number never appears in this DTO.
        /// </summary>
        public string? Last4 { get; set; }

        public int? ExpMonth { get; set; }

        /// <summary>
        /// Null for method types without an expiry, such as non-card methods.
        /// </summary>
        public int? ExpYear { get; set; }

        /// <summary>
        /// True when this payment method is the customer's default for invoice payment.
        /// </summary>
        /// <remarks>
        /// Read from <c>invoice_settings.default_payment_method</c> on the customer — the
        /// single source of truth the next invoice will charge. Surfaced so the UI can mark
        /// and prioritise the default card and reason about "which card will be charged".
        /// </remarks>
        public bool IsDefault { get; set; }

        /// <summary>
        /// When the PaymentMethod was created on Stripe's side.
        /// </summary>
        public DateTime Created { get; set; }

        /// <summary>
        /// Wallet provider identifier when the card was added via Apple Pay / Google Pay.
        /// </summary>
        public string? WalletType { get; set; }
    }

    /// <summary>
    /// Invoice DTO
    /// </summary>
    public class InvoiceDto
    {
        public string Id { get; set; } = string.Empty;

        public string Number { get; set; } = string.Empty;

        /// <summary>
        /// Decimal major units here, unlike the minor-unit longs on StripeSubscriptionDto.
        /// </summary>
        public decimal AmountDue { get; set; }

        public decimal AmountPaid { get; set; }

        /// <summary>
        /// Defaults to USD only when the source sets no currency.
        /// </summary>
        public string Currency { get; set; } = "USD";

        public string Status { get; set; } = string.Empty;

        public DateTime Created { get; set; }

        /// <summary>
        /// Stays null until the invoice is paid.
        /// </summary>
        public DateTime? PaidAt { get; set; }

        public string? InvoicePdfUrl { get; set; }

        public string? HostedInvoiceUrl { get; set; }
    }

    /// <summary>
    /// Proration preview
    /// </summary>
    public class ProrationPreview
    {
        /// <summary>
        /// Amount the plan change would bill or credit for the rest of the current period.
        /// </summary>
        public decimal ProratedAmount { get; set; }

        public int DaysRemaining { get; set; }

        public DateTime EffectiveDate { get; set; }

        public string Description { get; set; } = string.Empty;
    }

    /// <summary>
    /// Customer portal session DTO
    /// </summary>
    public class CustomerPortalSessionDto
    {
        public string Url { get; set; } = string.Empty;
    }
}
