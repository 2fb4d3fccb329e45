using VelveNo.Core.Domain.Constants;
using VelveNo.Models.Generated;

namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// The short-private-match no-analysis rule (product): a private match the host ends
/// under 2 minutes is not analyzed - no upload, no cache write, no stats panel. Server-
/// owned deliberately: private_match and durations travel with every match (a free user's
/// too), so a local-only gate would be four independent per-user implementations and a
/// same-install constant change would retroactively match old rows. The threshold sits
/// 30 s above the 90 s mercy stopwatch - fits reviewed MatchDuration stayed bimodal (no
/// mercy cluster, no counter-strike half at the old guess), the 30 s margin absorbs
/// tick-sync drift (a match mercy-ended at ~89.7 s records duration_ms ~89.6 s) and
/// includes the 90.0 s sample.
/// </summary>
public static class ShortPrivateMatches
{
    /// <summary>
    /// The analysis threshold in the match duration's unit (ms).
    /// </summary>
    public const int MinAnalyzedDurationMs = 120_000;

    /// <summary>
    /// The 403's human line - the desktop's per-file error detail renders it verbatim.
    /// </summary>
    public const string Detail = "Private matches the host ends in under 2 minutes aren't analyzed.";

    /// <summary>
    /// Whether the match is skipped: host-ended private match with a known duration
    /// strictly under the threshold. Lobby type routes through the same tolerant
    /// normalization as every reader of the column. Completed matches and public_match
    /// never skip; an ended_by_host true row with an unknown lobby type is
    /// indeterminate and passes - the gate needs the private-ness the dock already treats
    /// as the grouping key.
    /// </summary>
    public static bool IsSkipped(Match match)
    {
        // LobbyType is normalized before comparing, so spelling variants of the private lobby
        // still match. A null lobby type, a completed match (EndedByHost false or null) or a null
        // DurationMs each make this false, and the match is analyzed.
        ArgumentNullException.ThrowIfNull(match);
        // Strict less-than: a match of exactly 120000 ms is analyzed, and 119999 ms is skipped.
        return AnalysisLobbyTypes.Normalize(match.LobbyType) == "private_match"
               && match.EndedByHost == true
               && match.DurationMs is { } duration
               && duration < MinAnalyzedDurationMs;
    }
}
