namespace VelveNo.Core.Domain.Events;

/// <summary>
/// Event raised when payment is successfully processed
/// </summary>
public record PaymentSucceededEvent(
    int UserId,
    string InvoiceId,
    decimal Amount,
    string Currency,
    DateTime OccurredAt);
