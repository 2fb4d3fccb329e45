using System.Text.Json;

namespace VelveNo.Models.Mapping;

/// <summary>
/// The closed lobby roster the client encodes into the match review: how many of the players were bots.
///
/// The card is one metric, a plain count, encoded as <c>{"bots":&lt;int&gt;}</c>. Parsing refuses
/// anything outside the allowed range or not a whole number rather than guessing.
/// </summary>
public static class LobbyRoster
{
    /// <summary>
    /// The review-line key the client writes the closed lobby roster under. A <c>Dictionary</c> with a new
    /// key serialises as an ordinary JSON object, which the match reviews decoder already reads without
    /// dominating any version gate, so adding this card needed no change to the exposure pipeline.
    /// </summary>
    public const string ReviewKey = "lobbyRoster";

    /// <summary>
    /// The highest bot count accepted. A value past this ceiling is refused.
    /// </summary>
    public const int MaxBots = 32;

    /// <summary>
    /// The decoded count, or <c>null</c> when the line is absent, null, or malformed. Malformed is refused
    /// and reported through <paramref name="onDrop"/>.
    /// </summary>
    public static int? FromReview(MatchReviewDocument? review, Action<string>? onDrop = null)
    {
        // Reads an unrecognised review key that has been kept in Extra; an absent key or a JSON
        // null is treated as no roster.
        if (review?.Extra is null || !review.Extra.TryGetValue(ReviewKey, out var element) ||
            element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (element.ValueKind != JsonValueKind.Object)
        {
            onDrop?.Invoke($"lobbyRoster is not an object ({element.ValueKind})");
            return null;
        }

        // TryGetInt32 refuses fractions such as 3.5 and values outside the int range. The range
        // check accepts 0 through 32 inclusive.
        if (element.TryGetProperty("bots", out var bots) && bots.ValueKind == JsonValueKind.Number &&
            bots.TryGetInt32(out var count) && count is >= 0 and <= MaxBots)
        {
            return count;
        }

        onDrop?.Invoke("lobbyRoster.bots is not a whole number in range");
        return null;
    }
}
