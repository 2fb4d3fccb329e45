using VelveNo.Core.Features.Analysis.Services;
using VelveNo.Core.Interfaces.Coaching;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// The production <see cref="ICoachingComputations"/>: a facade over the existing
/// deterministic statics (<see cref="PlaySessionDeriver"/>, <see cref="RankBandResolver"/>,
/// <see cref="GapEngine"/>, <see cref="PersonalBests"/>, <see
/// cref="WorstMapMode"/>). The statics stay the single source of truth; this
/// gives consumers one mockable seam without re-implementing a single formula.
/// </summary>
public sealed class CoachingComputations : ICoachingComputations
{
    /// <summary>
    /// Each method forwards straight to its static, so results match calling the static directly.
    /// </summary>
    public IReadOnlyList<PlaySession> DeriveSessions(
        IEnumerable<MatchLite> matches, CoachingRules rules, DateTime nowUtc)
        => PlaySessionDeriver.Derive(matches, rules.SessionGapMinutes, nowUtc);

    public RankProgress ResolveRank(
        string game, IEnumerable<MatchLite> matches, SeasonConfig season, string? prevSeasonEndBandId)
        => RankBandResolver.Resolve(game, matches, season, prevSeasonEndBandId);

    /// <summary>
    /// Passes null as the third argument, so the derivation runs without a previous band to start
    /// from.
    /// </summary>
    public string? DerivePrevSeasonEndBandId(IEnumerable<MatchLite> matches, SeasonConfig season)
        => RankBandResolver.DerivePrevSeasonEndBandId(matches, season, null);

    public GapSnapshot ComputeGaps(GapEngineInput input)
        => GapEngine.Compute(input);

    public PersonalBestsResult ComputePersonalBests(
        IEnumerable<MatchLite> matches, string? lobbyScope, MetricCutoffs? cutoffs = null)
        => PersonalBests.Compute(matches, lobbyScope, cutoffs);

    /// <summary>
    /// Uses the default depth gate of WorstMapMode.DefaultMinMatches matches, and when no cutoffs are given they are
    /// built from the config's metrics alone.
    /// </summary>
    public WorstMapModeResult ComputeWorstMapMode(
        IEnumerable<MatchLite> matches, CoachingConfig config, string? lobbyScope, MetricCutoffs? cutoffs = null)
        => WorstMapMode.Compute(matches, config.Metrics, lobbyScope, WorstMapMode.DefaultMinMatches, cutoffs ?? MetricCutoffs.From(config.Metrics, null));
}
