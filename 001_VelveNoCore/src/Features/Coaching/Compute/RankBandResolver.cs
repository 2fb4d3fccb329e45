using VelveNo.Models;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Resolves a player's matchmaking band for one season — the SSOT both the Warzone and BO7 coaching
/// rank tiles render. Absence of a band is a first-class state, not an error (key decision: band is
/// omitted on broken/missing data). Pure and deterministic; the band boundaries come from
/// <see cref="SeasonConfig.Bands"/> (admin-editable in <c>game_coaching_rank_bands</c>), so the
/// resolver hardcodes none of them. The season window comes from the season config, so the
/// resolver is agnostic to how it was chosen.
/// </summary>
public static class RankBandResolver
{
    public const string ReasonSettled = "settled";
    public const string ReasonCarryForward = "carry_forward_prev_season";
    public const string ReasonPlacementsIncomplete = "placements_incomplete";
    public const string ReasonNoRankedData = "no_ranked_data";

    public const string NudgePlayRanked = "play_ranked";
    public const string NudgeFinishPlacements = "finish_placements";

    /// <summary>
    /// The band containing an SR, using the boundary convention "floor inclusive, ceiling exclusive".
    /// Bands are scanned in <c>sort_order</c>; an SR below the lowest floor → null (the "broken data"
    /// state); an SR above the highest ceiling still maps to the highest band.
    /// </summary>
    public static BandConfig? BandForSr(IReadOnlyList<BandConfig> bands, int sr)
    {
        BandConfig? match = null;

        // Bands are scanned in ascending order and the first band whose floor is met and whose
        // ceiling is not reached wins, so overlapping bands resolve to the lower one.
        foreach (var band in bands.OrderBy(b => b.Order))
        {
            if (sr < band.SrFloor)
                continue;
            if (band.SrCeil.HasValue && sr >= band.SrCeil.Value)
                continue;
            match = band;
            break;
        }

        // Above the highest ceiling (or high bands lacking ceilings) → the highest band.
        if (match is null && bands.Count > 0)
        {
            // Fallback for an SR at or past the top band's ceiling; an SR still below that band's
            // floor stays unmatched and returns null.
            var highest = bands.OrderByDescending(b => b.Order).First();
            if (sr >= highest.SrFloor)
                match = highest;
        }

        return match;
    }

    /// <summary>The band contiguously above <paramref name="bandId"/> (by <c>sort_order</c>), or
    /// null when already top / unknown id — the promotion-journey target.</summary>
    public static BandConfig? NextBand(IReadOnlyList<BandConfig> bands, string? bandId)
    {
        if (bandId is null)
            return null;
        // An id that is not in this band set yields null, so a stale id from another season has no
        // next band.
        var current = bands.FirstOrDefault(b => b.BandId == bandId);
        return current is null
            ? null
            : bands.Where(b => b.Order > current.Order).OrderBy(b => b.Order).FirstOrDefault();
    }

    /// <summary>
    /// The season-scoped ranked-match subset in the resolver's canonical order: ranked, started
    /// within the season window (start inclusive, end exclusive), ordered by start time then match id.
    /// Exposed so every consumer (the coaching screen, goal-progress write-back) reads the SAME
    /// sample the resolver used to settle — one source of truth for "what counts as a ranked match".
    /// </summary>
    public static IReadOnlyList<MatchLite> SeasonRankedMatches(
        IEnumerable<MatchLite> matches, SeasonConfig season)
        => matches
            .Where(m => m.IsRanked
                        && m.StartTimeUtc >= season.StartUtc
                        && (!season.EndUtc.HasValue || m.StartTimeUtc < season.EndUtc.Value))
            .OrderBy(m => m.StartTimeUtc)
            .ThenBy(m => m.MatchGuid)
            .ToList();

    /// <summary>Band of the last stored ranked SR before the season started — the carry-forward
    /// base. Mapped through <paramref name="prevSeasonBands"/> when given, else the season's own
    /// band set.</summary>
    public static string? DerivePrevSeasonEndBandId(
        IEnumerable<MatchLite> matches, SeasonConfig season,
        IReadOnlyList<BandConfig>? prevSeasonBands = null)
    {
        // Ties on start time are broken by match id, descending, which mirrors the ascending order
        // used in-season, so the same match counts as "last" both ways.
        var last = matches
            .Where(m => m.IsRanked && m.StartTimeUtc < season.StartUtc && m.EndingSr.HasValue)
            .OrderByDescending(m => m.StartTimeUtc)
            .ThenByDescending(m => m.MatchGuid)
            .FirstOrDefault();

        // Last SR mapped through the previous season's band set when known; the first season has
        // no prior set → season.Bands.
        return last is null ? null : BandForSr(prevSeasonBands ?? season.Bands, last.EndingSr!.Value)?.BandId;
    }

    /// <summary>
    /// Resolve one season's rank progress. The current band is the band of the latest in-season
    /// ranked SR. With no current band the band is omitted (placements incomplete or no ranked data,
    /// each with its nudge). With a last-season band, the higher last-season band is carried forward
    /// while fewer than <see cref="SeasonConfig.SettleThreshold"/> in-season ranked matches were
    /// played; otherwise the current band is settled. Without a last-season band the band is shown
    /// only once placements are complete.
    /// </summary>
    public static RankProgress Resolve(string game, IEnumerable<MatchLite> matches, SeasonConfig season,
        string? prevSeasonEndBandId)
    {
        ArgumentNullException.ThrowIfNull(matches);
        ArgumentNullException.ThrowIfNull(season);

        var seasonRanked = SeasonRankedMatches(matches, season);

        var points = seasonRanked
            .Where(m => m.EndingSr.HasValue)
            .Select(m => new SrPoint(m.MatchGuid, m.StartTimeUtc, m.EndingSr!.Value,
                BandForSr(season.Bands, m.EndingSr!.Value)?.BandId))
            .ToList();

        // Null means no in-season ranked matches at all; false means some were played but fewer
        // than the placement count, for example 3 played against 5 required.
        var placementsComplete = seasonRanked.Count == 0 ? (bool?)null : seasonRanked.Count >= season.PlacementMatches;

        // Points keep the season order, so the last point is the most recent match with a known
        // SR, even when newer matches lack one.
        var latestSr = points.Count == 0 ? (int?)null : points[^1].EndingSr;
        var peakSr = points.Count == 0 ? (int?)null : points.Max(p => p.EndingSr);
        var currentBand = latestSr.HasValue ? BandForSr(season.Bands, latestSr.Value) : null;
        var nextBand = NextBand(season.Bands, currentBand?.BandId);
        // Distance to the next floor, for example a floor of 3000 with a latest SR of 2850 gives
        // 150; it is null when the player is in the top band or has no SR.
        int? srToNext = nextBand is null || !latestSr.HasValue
            ? null
            : nextBand.SrFloor - latestSr.Value;

        string? displayBandId;
        string reason;
        string? nudge = null;
        if (currentBand is null)
        {
            displayBandId = null; // broken data (SR below the lowest floor) → omit the band
            // A band can be missing even after placements are done, when the SR falls below the
            // lowest floor; that case is reported as no ranked data.
            reason = seasonRanked.Count > 0 && placementsComplete == false ? ReasonPlacementsIncomplete : ReasonNoRankedData;
            if (reason == ReasonPlacementsIncomplete)
                nudge = NudgeFinishPlacements; // an honest shortfall → name the fix, never echo "no data"
            else
                nudge = NudgePlayRanked;
        }
        else if (prevSeasonEndBandId is not null)
        {
            var prevBand = season.Bands.FirstOrDefault(b => b.BandId == prevSeasonEndBandId);
            // Carry-forward only ever raises the shown band, and only until the settle threshold
            // is reached; a previous band id that is not in this season's set is ignored.
            var carryForward = prevBand is not null
                               && seasonRanked.Count < season.SettleThreshold
                               && currentBand.Order < prevBand.Order;
            displayBandId = carryForward ? prevBand!.BandId : currentBand.BandId;
            reason = carryForward ? ReasonCarryForward : ReasonSettled;
        }
        else if (placementsComplete != true)
        {
            displayBandId = null;
            reason = ReasonPlacementsIncomplete;
            nudge = NudgeFinishPlacements;
        }
        else
        {
            displayBandId = currentBand.BandId;
            reason = ReasonSettled;
        }

        return new RankProgress(game, season.SeasonId, currentBand?.BandId, displayBandId, reason,
            latestSr, peakSr, nextBand?.BandId, srToNext, seasonRanked.Count, placementsComplete, season.SettleThreshold,
            points, nudge)
        {
            EffectiveNextBandId = NextBand(season.Bands, displayBandId)?.BandId,
        };
    }
}
