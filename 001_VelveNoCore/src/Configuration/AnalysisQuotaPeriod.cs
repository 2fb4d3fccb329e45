using VelveNo.Models.Generated;

namespace VelveNo.Core.Configuration;

/// <summary>
/// The billing period against which an analysis allowance is measured. For a
/// paid subscription this is the account's current Stripe billing period. For
/// Free, or no subscription, it collapses to the current instant.
/// </summary>
public readonly record struct AnalysisQuotaPeriod(
    DateTime StartUtc,
    DateTime EndUtc)
{
    public static AnalysisQuotaPeriod Resolve(
        Subscription? subscription,
        DateTime nowUtc)
    {
        // An Unspecified kind is relabelled as UTC without shifting, and Local is converted, so
        // the comparisons below use one clock.
        nowUtc = AsUtc(nowUtc);
        // Free and missing subscriptions get a zero-length period at now, because there is no
        // billing cycle to count against.
        if (subscription is null
            || string.Equals(subscription.PlanId, "Free", StringComparison.OrdinalIgnoreCase))
            return new AnalysisQuotaPeriod(nowUtc, nowUtc);

        var start = AsUtc(subscription.CurrentPeriodStart);
        var end = AsUtc(subscription.CurrentPeriodEnd);
        // Rejects an unset start, an empty or reversed range, and a now outside [start, end). It
        // throws rather than guessing a period, so usage is never counted against stale dates.
        if (start == DateTime.MinValue || end <= start || nowUtc < start || nowUtc >= end)
            throw new InvalidOperationException(
                "The subscription's current billing period is unavailable. Refresh billing before admitting analysis.");

        return new AnalysisQuotaPeriod(start, end);
    }

    private static DateTime AsUtc(DateTime value)
    {
        // Utc values pass through unchanged, since SpecifyKind keeps the ticks.
        return value.Kind == DateTimeKind.Local
            ? value.ToUniversalTime()
            : DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }
}
