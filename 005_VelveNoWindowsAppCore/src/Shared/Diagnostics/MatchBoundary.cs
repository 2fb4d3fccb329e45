using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;

namespace VelveNo.WindowsApp.Core.Shared.Diagnostics;

/// <summary>
/// Decides whether a recording's game-authored outcome stopped it below the scoring cap. <b>Pure</b>: it does no
/// I/O and touches neither the clock nor the game API.
///
/// Only the rounds model is judged. A full match ends at the cap, so a <c>MatchEnded</c> stop below the cap
/// stopped short. Other score kinds stay informational.
/// </summary>
public static class MatchBoundary
{
    /// <summary>
    /// Missing facts, missing scores or a non-positive cap always yield no issue, never a false
    /// short-match flag.
    /// </summary>
    public static Result Evaluate(MatchFacts? facts, string? stopReason, int? scoreCap, string? scoreKind)
    {
        // The kind is normalized before the comparison below, which uses the ordinal literal
        // "rounds".
        var kind = ScoreKinds.Normalize(scoreKind);
        var context = new Dictionary<string, object?>
        {
            ["stop_reason"] = stopReason,
            ["game"] = facts?.Game,
            ["mode"] = facts?.ModeId ?? facts?.GameMode,
            ["lobby_type"] = facts?.LobbyType,
            ["result"] = facts?.MatchResult,
            ["team_score"] = facts?.TeamScore,
            ["opposing_score"] = facts?.OpposingTeamScore,
            ["score_cap"] = scoreCap,
            ["score_kind"] = kind,
            ["duration_ms"] = facts?.DurationMs,
            ["gameplay_end_detected"] = facts is not null ? facts.MatchEndedAtUtc != null : null
        };

        // Only game-authored match ends count. Quit, manual stop, capture loss and duration cap are operator or recorder outcomes.
        if (!string.Equals(stopReason, "MatchEnded", StringComparison.Ordinal) ||
            !string.Equals(kind, "rounds", StringComparison.Ordinal) ||
            facts?.TeamScore is not { } team ||
            facts.OpposingTeamScore is not { } opposing ||
            scoreCap is not > 0)
        {
            // Kills and points caps do not raise an issue.
            return new Result(null, context);
        }

        // The higher score is compared with the cap, since either team reaching the cap ends a
        // full match. Example: 13–7 with a cap of 13 passes, while 10–7 returns
        // ended-below-score-cap.
        return Math.Max(team, opposing) >= scoreCap.Value
            ? new Result(null, context)
            : new Result("ended-below-score-cap", context);
    }

    public sealed record Result(string? Issue, IReadOnlyDictionary<string, object?> Context);
}
