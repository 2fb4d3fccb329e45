/*
 * Maps a status string case-insensitively, so "PAST_DUE" gives past_due; null, blank or unmatched
 * text gives unknown.
 */
namespace VelveNo.Core.Contracts.Enums;

public static class SubscriptionStatusParser
{
    public static SubscriptionStatus Parse(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return SubscriptionStatus.unknown;

        return Enum.TryParse(value, ignoreCase: true, out SubscriptionStatus status)
            ? status
            : SubscriptionStatus.unknown;
    }
}
