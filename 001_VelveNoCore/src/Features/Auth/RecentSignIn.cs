/*
 * Decides whether an auth-time claim shows a sign-in within the last five minutes.
 * TryReadUnixSeconds turns the claim's many possible runtime types into Unix seconds, and IsRecent
 * converts those seconds to a time and checks the window. The window allows up to one minute of
 * clock skew into the future. A claim that can't be read, or seconds outside the range
 * DateTimeOffset accepts, counts as not recent.
 */
using System.Globalization;
using System.Text.Json;

namespace VelveNo.Core.Features.Auth;

public static class RecentSignIn
{
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(1);

    public static bool IsRecent(object? authTimeClaim, DateTimeOffset now)
    {
        if (!TryReadUnixSeconds(authTimeClaim, out var seconds))
        {
            return false;
        }

        DateTimeOffset authenticatedAt;
        try
        {
            authenticatedAt = DateTimeOffset.FromUnixTimeSeconds(seconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }

        // With now at 12:00, a sign-in at 11:56 passes (4 minutes old), a sign-in at 12:00:30
        // passes because it is within the skew, and one at 12:02 fails.
        return authenticatedAt <= now + ClockSkew && now - authenticatedAt <= MaxAge;
    }

    private static bool TryReadUnixSeconds(object? value, out long seconds)
    {
        seconds = 0;
        switch (value)
        {
            case null:
                return false;
            case long longValue:
                seconds = longValue;
                return true;
            case int intValue:
                seconds = intValue;
                return true;
            // Doubles are truncated, so 1700.9 becomes 1700. NaN and infinities skip this case and
            // reach the IConvertible case, where ToInt64 throws OverflowException and the method
            // returns false.
            case double doubleValue when !double.IsNaN(doubleValue) && !double.IsInfinity(doubleValue):
                seconds = (long)doubleValue;
                return true;
            case decimal decimalValue:
                seconds = (long)decimalValue;
                return true;
            case string text:
                return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds);
            case JsonElement element when element.ValueKind == JsonValueKind.Number:
                return element.TryGetInt64(out seconds);
            // A non-numeric JsonElement falls through to the final string parse, so a JSON string
            // such as "1700000000" still reads.
            case JsonElement:
                break;
            case IConvertible convertible:
                try
                {
                    seconds = convertible.ToInt64(CultureInfo.InvariantCulture);
                    return true;
                }
                catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException)
                {
                    return false;
                }
        }

        // Handles any type not matched above by parsing its ToString() as an invariant integer.
        return long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds);
    }
}
