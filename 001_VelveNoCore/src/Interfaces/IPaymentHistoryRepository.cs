using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces
{
    /// <summary>
    /// Payment rows are matched to Stripe by payment-intent id or invoice id.
    /// </summary>
    public interface IPaymentHistoryRepository
    {
        Task<PaymentHistory> CreateAsync(PaymentHistory payment);
        /// <summary>
        /// Returns at most 50 rows by default.
        /// </summary>
        Task<IEnumerable<PaymentHistory>> GetByUserIdAsync(int userId, int limit = 50);
        Task<IEnumerable<PaymentHistory>> GetByUserIdAsync(int userId, DateTime startDate, DateTime endDate);
        /// <summary>
        /// Returns null for an unknown intent id, for example a redelivery that arrives before the
        /// row exists.
        /// </summary>
        Task<PaymentHistory?> GetByStripePaymentIntentIdAsync(string paymentIntentId);
        Task<PaymentHistory?> GetByStripeInvoiceIdAsync(string invoiceId);
        /// <param name="succeededPaidAtUtc">When the processor reports the payment actually cleared—the PaymentIntent's
        /// <c>created</c> time arrives inside <c>payment_intent.succeeded</c>. Stamped only on a transition to
        /// Succeeded and only ever forward, so a sweep or redelivery cannot rewrite it; without it
        /// <c>paid_at_utc</c> stays NULL and every consumer falls back to the row's creation time.</param>
        /// <param name="paidAmount">The amount the processor settled—the PaymentIntent's
        /// <c>amount_received</c>. Stamped the same way, on the same forward-only test.
        ///
        /// <para><b>Why the <c>payment_intent.succeeded</c> handler passes only these two.</b>
        /// Any other caller omits them, which is the contract that let the handler's <c>Confirmed</c>
        /// branch overwrite a recorded <c>Succeeded</c> and erase the amount billed — with nothing
        /// left to say what had been charged.</para></param>
        Task UpdateStatusAsync(int paymentId, string status,
            DateTime? succeededPaidAtUtc = null, decimal? paidAmount = null);
        /// <summary>
        /// Amounts are decimal, to avoid float rounding on money.
        /// </summary>
        Task<decimal> GetTotalSpentByUserAsync(int userId);
        Task<decimal> GetTotalRevenueAsync(DateTime startDate, DateTime endDate);
    }
}
