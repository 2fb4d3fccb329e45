namespace VelveNo.Core.Domain.Events;

/// <summary>
/// Event raised when refund is processed
/// </summary>
public record RefundProcessedEvent(
    int UserId,
    string RefundId,
    decimal Amount,
    string? Reason,
    DateTime OccurredAt);
