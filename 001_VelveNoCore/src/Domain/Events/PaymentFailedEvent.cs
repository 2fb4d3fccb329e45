namespace VelveNo.Core.Domain.Events;

/// <summary>
/// Event raised when payment fails
/// </summary>
public record PaymentFailedEvent(
    int UserId,
    string InvoiceId,
    decimal Amount,
    string? Reason,
    DateTime OccurredAt);
