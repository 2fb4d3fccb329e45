using System.Text.Json;

namespace VelveNo.Models.Mapping;

/// <summary>
/// Why a match the detector ended actually ended.
///
/// A match the player was still playing ended because one side reached its limit, and that fixes
/// the final score. A match that ran on when play stopped did not, and its score is whatever both
/// sides had saved when things stopped.
///
/// <c>unknown</c> is what a review line that could not be read comes back as.
/// </summary>
public static class MatchEndReasons
{
    /// <summary>
    /// The stored spellings: reviews are compared ordinally against these, and each is no longer
    /// than MaxColumnLength.
    /// </summary>
    public const string ScoreLimit = "score_limit";
    public const string TimeLimit = "time_limit";
    public const string HostEnded = "host_ended";
    public const string LeftEarly = "left_early";
    public const string Unknown = "unknown";

    /// <summary>The review key the agent writes the detector's reason under, beside the rest of the record.</summary>
    public const string ReviewKey = "matchEnd";

    /// <summary>
    /// The longest reason allowed in the stored column; "score_limit" is 11 characters.
    /// </summary>
    public const int MaxColumnLength = 16;

    /// <summary>
    /// Every reason a review line may carry.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> All = new System.Collections.Generic.HashSet<string>(
        new[] { ScoreLimit, TimeLimit, HostEnded, LeftEarly, Unknown }, StringComparer.Ordinal);

    /// <summary>
    /// Rounds a mode is played to, for the modes a score can still decide.
    ///
    /// A team that has reached it has won.
    /// </summary>
    public static readonly System.Collections.Generic.IReadOnlyDictionary<string, int> RoundLimits =
        new System.Collections.Generic.Dictionary<string, int>(StringComparer.Ordinal)
        {
            ["search_and_destroy"] = 6,
        };

    /// <summary>
    /// True for a reason that follows from the game's own ending, and for no recorded reason at all.
    /// </summary>
    public static bool IsComplete(string? reason) => reason is null or ScoreLimit or TimeLimit;

    /// <summary>
    /// Upgrades an unknown reason to <see cref="ScoreLimit"/> when the final score shows exactly one side
    /// at the mode's round limit and neither past it. Any other reason is returned unchanged.
    /// </summary>
    public static string? WithFinalScore(string reason, string? modeId, int? teamScore, int? opposingScore)
    {
        // Only an unknown reason with a mode in RoundLimits and both scores present is
        // reconsidered.
        if (reason == Unknown &&
            modeId is not null &&
            RoundLimits.TryGetValue(modeId, out var limit) &&
            teamScore is { } team && opposingScore is { } opposing)
        {
            // Exactly one side must be at the limit. For search_and_destroy, 6–4 upgrades; 6–6,
            // 5–4 and 7–5 stay unknown.
            if (team <= limit && opposing <= limit && (team == limit) != (opposing == limit))
            {
                return ScoreLimit;
            }
        }

        return reason;
    }

    /// <summary>
    /// The reason the detector recorded; <c>null</c> when the line is missing, and <see cref="Unknown"/>
    /// when it is malformed or not a known reason.
    /// </summary>
    public static string? FromReview(MatchReviewDocument? review, Action<string>? onDrop = null)
    {
        if (review?.Extra is null ||
            !review.Extra.TryGetValue(ReviewKey, out var element) ||
            element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (element.ValueKind != JsonValueKind.Object ||
            !element.TryGetProperty("reason", out var reason) ||
            reason.ValueKind != JsonValueKind.String)
        {
            onDrop?.Invoke($"matchEnd is not an object with a string reason ({element.ValueKind})");
            return Unknown;
        }

        // Reasons are matched ordinally, so "Score_Limit" is refused and becomes unknown.
        var value = reason.GetString();
        if (value is not null && All.Contains(value))
        {
            return value;
        }

        onDrop?.Invoke("matchEnd.reason is not a known reason");
        return Unknown;
    }
}
