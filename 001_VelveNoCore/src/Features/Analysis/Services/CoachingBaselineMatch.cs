
namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// One match's already-deserialised performance rows, as the coaching baseline
/// consumes it. Shared by the server-side reader (builds this from the player's stored
/// share payloads) and the client-side reader (builds it from the locally cached match
/// history), so both feed the same <see cref="CoachingBaselineEngine"/>.
///
/// This is deliberately NOT the share contract or the cache contract: it is the
/// baseline's own input shape - the scoped metric map (snake_case key -> value, read
/// through the shared ScopeSelector alias layer so old rows still line up with the new
/// keys), plus the per-match context the baseline cohort-filters on, and the match's own
/// graded score that feeds the drift timeline.
/// </summary>
public sealed record CoachingBaselineMatch(
    Guid MatchGuid,
    DateTime StartTimeUtc,
    string ModeId,
    IReadOnlyDictionary<string, double> Metrics,
    double? GradeScore)
{
    /// <summary>
    /// The number of real samples behind each metric, keyed by the same metric names as
    /// <see cref="Metrics"/> (the scoped subset of <c>sample_counts</c>, additive: a
    /// cached row with no <c>sample_counts</c> simply has none). A metric that pools
    /// across rounds - the K/D-style ratios - reads 0 here but carries a real value, so
    /// a baseline built on counts would silently drop every ratio; the engine checks
    /// this map first and falls back to a non-zero metric value only when the backend
    /// predates metric_sample_counts.
    /// </summary>
    public IReadOnlyDictionary<string, int?>? MetricSampleCounts { get; init; }

    /// <summary>
    /// <c>"public_match"</c> or <c>"private_match"</c>; null when the match predates the
    /// field or the caller did not carry it - the engine then cohort-slices on
    /// <see cref="ModeId"/> alone, which can never under-cover a lobby type it predates.
    /// Carried every time: the reader filters on it once, but each baseline also stamps
    /// it as <see cref="CoachingBaseline.CohortLobbyType"/>, which the coaching prompt
    /// names in its interpretation caveats, so a shared baseline whose comparison rests
    /// on fewer matches than the dock shows is explained rather than merely excluded.
    /// </summary>
    public string? LobbyType { get; init; }

    /// <summary>
    /// <c>"completed"</c> or <c>"host_ended"</c>; null when the caller did not carry it
    /// (the reader resolves it from the share's match_end_reason alias; the cache's
    /// match-end-reason column backs it). The baseline's completed-only slice covers
    /// every host-ended match whatever its lobby type - a forced-end public match is as
    /// lopsided as a private lobby - and falls back to the lobby type alone when this is
    /// unknown everywhere.
    /// </summary>
    public string? MatchEndReason { get; init; }

    /// <summary>
    /// True when the host flagged the lobby as hardcore; false when it did not or the
    /// caller did not carry it (the reader resolves it from the share's is_hardcore flag;
    /// the cache's is-hardcore column backs it). The reader filters hardcore matches out
    /// of every cohort - favourites, baselines, the portfolio, the drift timeline and the
    /// plan-fit verdicts - and the locally-computed comparison re-filters them,
    /// because hardcore damage changes time-to-kill: damage-per-unit-time, K/D and
    /// damage-contribution inflate together and every species of comparison misreads a
    /// hardcore match as an outlier. The flag travels with the match exactly as its
    /// lobby type does; it is not a stat that persists past the match.
    /// </summary>
    public bool IsHardcore { get; init; }

    /// <summary>
    /// The hosted private lobby's self-declared class (<c>"casual"</c> /
    /// <c>"competitive"</c> / <c>"event"</c>), carried through from the share's
    /// additive private_match_class so the baseline's per-class sub-cohort
    /// (<see cref="CoachingBaselineService"/>'s partition) can filter on it even where
    /// the raw share is not on this device. null when the host left it unspecified or the
    /// caller did not carry it.
    /// </summary>
    public string? PrivateMatchClass { get; init; }

    /// <summary>
    /// Human <c>player_count</c> at a private lobby's freeze (alive + active-spectator
    /// humans, self included, bots excluded, deliberately not headcount - see the
    /// encoder-side freeze); null when unknown. A wager is the lobby type = private_match
    /// AND this > 1, so a 1-human private lobby baselines with ordinary unexplained
    /// private lobbies rather than in the wager sub-cohort.
    /// </summary>
    public int? WagerPlayers { get; init; }

    /// <summary>
    /// The match's map name (lower-cased by the backend), carried unfiltered so the
    /// drift timeline can join it to grades-lab map tags for its optional tag overlay.
    /// Null when the caller did not carry it (the server reader resolves it from the
    /// share's map_label alias; the cache's map-label column backs it); absence duly
    /// reaches the untagged bucket.
    /// </summary>
    public string? MapName { get; init; }
}
