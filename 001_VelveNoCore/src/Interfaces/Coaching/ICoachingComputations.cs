using VelveNo.Core.Features.Coaching;
using VelveNo.Core.Features.Coaching.Compute;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// Pure facades over the compute tree: play sessions, season rank, gaps, personal-best records,
/// worst map/mode.
/// </summary>
public interface ICoachingComputations
{
    /// <summary>Groups matches into play sessions.</summary>
    IReadOnlyList<PlaySession> DeriveSessions(IEnumerable<MatchLite> matches, CoachingRules rules, DateTime nowUtc);

    /// <summary>Season rank progress for the game.</summary>
    RankProgress ResolveRank(string game, IEnumerable<MatchLite> matches, SeasonConfig season, string prevSeasonEndBandId);

    /// <summary>The band the player ended the previous season in, or null when unknown.</summary>
    string? DerivePrevSeasonEndBandId(IEnumerable<MatchLite> matches, SeasonConfig season);

    /// <summary>Gap snapshot from the engine input.</summary>
    GapSnapshot ComputeGaps(GapEngineInput input);

    /// <summary>Personal-best records for the lobby scope.</summary>
    PersonalBestsResult ComputePersonalBests(IEnumerable<MatchLite> matches, string lobbyScope,
        MetricCutoffs? cutoffs = null);

    /// <summary>Weakest map x mode group for the lobby scope.</summary>
    WorstMapModeResult ComputeWorstMapMode(IEnumerable<MatchLite> matches, CoachingConfig config, string lobbyScope,
        MetricCutoffs? cutoffs = null);
}
