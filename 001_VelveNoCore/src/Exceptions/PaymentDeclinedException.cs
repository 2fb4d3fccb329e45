namespace VelveNo.Core.Exceptions;

/// <summary>
/// A plan change's final invoice was declined by the payment method. The subscription
/// keeps its current plan - nothing of the change is applied - so the user fixes the card
/// (<c>request_plan_change_hand_off</c>) and retries.
/// </summary>
/// <param name="declineCode">Stripe's <c>last_payment_error.decline_code</c> when one was given;
/// null for generic declines and non-card failures.</param>
public sealed class PaymentDeclinedException(string message, string code, string? declineCode, Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>The stable error code on the API's ProblemDetails body.</summary>
    public string Code { get; } = code;

    /// <summary>Stripe's decline code when one was given, else null.</summary>
    public string? DeclineCode { get; } = declineCode;
}
