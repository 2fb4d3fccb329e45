namespace VelveNo.Core.Exceptions;

/// <summary>
/// The impersonal subscription was scheduled to cancel, so the subscription cannot be amended in its
/// current state. The message is the routes' mapping boundary (HttpExceptionMapper
/// null-or-empty gate), so the API surfaces the remediation - undo the cancellation first - instead
/// of a generic failure.
/// </summary>
/// <param name="subscriptionReference">The subscription's public GUID, for the log line.</param>
public sealed class CancellationScheduledException(string subscriptionReference)
    : InvalidOperationException(
        $"Subscription {subscriptionReference} is set to cancel; undo the cancellation before changing plans")
{
    /// <summary>The machine-readable code on the API's problem-details body.</summary>
    public const string ProblemCode = "cancellation_scheduled";

    /// <summary>The subscription's public GUID.</summary>
    public string SubscriptionReference { get; } = subscriptionReference;
}
