/*
 * Computes, for one player's recent in-scope matches, how far each coaching metric's pooled value
 * sits from a comparison baseline, and builds a ladder of reference rungs around it. Compute
 * windows and filters the matches and builds lookups from benchmark cells: tier cells keyed by
 * metric, band and mode group, and game-wide ranked-average cells keyed by metric. It then runs
 * the local Item function once per metric, or once per mode for per-mode metrics. Item picks a
 * baseline in a fixed precedence: next-band cohort, peer reference, ranked average, playbook, then
 * personal best or pro. Items are sorted so the largest misses come first. When too few analyzed
 * matches exist, every item is empty and a three-metric snapshot of the latest analyzed match is
 * attached instead.
 */
using VelveNo.Models;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Comparison ladder and gap calculation.
///
/// Deterministic: same inputs produce the same snapshot and item order. The ladder and
/// baseline rules live here — Supabase is never consulted, so the web app's advice
/// component cannot drift.
/// </summary>
// snapshot row width and the Spanish-resident boundary are fixed by the design -
// naming a constant here would restate the same decision.
#pragma warning disable RKMAGIC004
/// <summary>Deterministic gap calculator and ladder production over prepared compute inputs.</summary>
public static class GapEngine
{
    /// <summary>First fallback rung and the <c>baseline_source</c> marker.</summary>
    public const string ProvenanceNextBandMedian = "next_band_median";
    /// <summary>Playbook-target fallback rung.</summary>
    public const string ProvenancePlaybook = "playbook";
    /// <summary>Personal-best fallback rung.</summary>
    public const string ProvenanceBest20 = "your_best_20";
    /// <summary>Owned pro-baseline fallback rung.</summary>
    public const string ProvenancePro = "pro_baseline";
    /// <summary>Ranked-Average fallback rung after every preceding comparison source declines.</summary>
    public const string ProvenanceRankedAverage = "ranked_average";
    /// <summary>Rung name for the game-wide Ranked Average state.</summary>
    public const string RungRankedAverage = "ranked_average";

    /// <summary>Profile and ladder state from a lastSeen band.</summary>
    public const string RankStateRanked = "ranked";
    /// <summary>Profile/ladder state when ranked is absent but placements exist.</summary>
    public const string RankStatePlacements = "placements";
    /// <summary>Profile/ladder state when neither ranked nor placements are present.</summary>
    public const string RankStateUnranked = "unranked";
    /// <summary>Every snapshot row carries exactly the three most actionable metrics.</summary>
    public const int SnapshotMetricCount = 3;
    /// <summary>No item can be produced because fewer than <c>MinAnalyzedForBaseline</c> analyzed matches remain.</summary>
    public const string EmptyInsufficientMatches = "insufficient_matches";
    /// <summary>No valid fallback rung is available within the current window.</summary>
    public const string EmptyThinCohort = "thin_cohort";
    /// <summary>Reserved by the design contract; current empty states never use it.</summary>
    public const string EmptyNotComputed = "not_computed";

    /// <summary>
    /// Computes the current coaching window, every metric's gap state, and the top-3 snapshot.
    /// Items are ordered by empty state and distance, with metric id then mode id as the
    /// final tie-breakers.
    /// </summary>
    public static GapSnapshot Compute(GapEngineInput input)
    {
        // Only the input itself is required; its optional members (cutoffs, fallback cells, goal
        // outcomes, rank, game, peer models, pro and playbook maps) are each null-checked or
        // defaulted below.
        ArgumentNullException.ThrowIfNull(input);

        CoachingRules rules = input.Config.Rules;
        // Clamped to at least 1 so a zero or negative setting still keeps the newest match rather
        // than an empty window.
        int window = Math.Max(1, rules.GapWindowMatches);
        // Clamped to at least 1 so an empty window can never satisfy the minimum.
        int minAnalyzed = Math.Max(1, rules.MinAnalyzedForBaseline);
        // Explicit cutoffs win; otherwise they are derived from the metric definitions.
        MetricCutoffs cutoffs = input.Cutoffs ?? MetricCutoffs.From(input.Config.Metrics);
        CohortLadder ladder = CohortLadder.From(input.Config.Season);

        Dictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell> tierCells = TierCells(input.Cells);
        // Left null when there are no fallback cells, which UseFallback and the ranked-average
        // lookup treat as "no fallback available".
        Dictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell>? fallbackTierCells =
            input.FallbackCells is { Count: > 0 } ? TierCells(input.FallbackCells) : null;
        Dictionary<string, BenchmarkCell> averageCells = RankedAverageCells(input.Cells);
        Dictionary<string, BenchmarkCell>? fallbackAverageCells =
            input.FallbackCells is { Count: > 0 } ? RankedAverageCells(input.FallbackCells) : null;
        // Metrics with BaselineFallback off never see fallback cells, either for ranked average
        // here or for tier cohorts in Item.
        HashSet<string> noFallback = input.Config.Metrics.Where(m => !m.BaselineFallback).Select(m => m.MetricId)
            .ToHashSet(StringComparer.Ordinal);
        // The primary ranked-average cell wins when sufficient; the fallback cell is tried only
        // for metrics that allow fallback.
        BenchmarkCell? RankedAverage(string metricId) => GapEngine.RankedAverage(averageCells, noFallback.Contains(metricId)
            ? null : fallbackAverageCells, rules, metricId);

        // Newest first with MatchGuid as tie-breaker, so equal start times always yield the same
        // window. Unanalyzed matches still take window slots: with a window of 20 and 5 unanalyzed
        // among the newest 20, only 15 remain analyzed.
        List<MatchLite> ordered = input.Matches
            .Where(m => CoachingLobby.InScope(m, input.LobbyScope) && GoalEvaluator.CountsForGoals(m, input.Config))
            .OrderByDescending(m => m.StartTimeUtc)
            .ThenByDescending(m => m.MatchGuid)
            .Take(window)
            .ToList();
        List<MatchLite> analyzed = ordered.Where(m => m.IsAnalyzed).ToList();
        int analyzedCount = analyzed.Count;
        // Needs both an effective band and at least one ranked match anywhere in the input, not
        // only in the window.
        bool hasRankedData = input.Rank?.EffectiveBandId is not null && input.Matches.Any(m => m.IsRanked);

        // Profile and visible ranks choose rank-specific cohorts/ladders. Otherwise placements
        // wait; a genuinely unranked player can still compare against Ranked Average.
        string rankState = hasRankedData ? RankStateRanked : input.Matches.Any(m => m.IsRanked)
            ? RankStatePlacements : RankStateUnranked;
        // Without ranked data the tier stays null, and Cohort returns null for a null tier, so no
        // band cohort or next-band baseline can appear.
        string? yourTier = hasRankedData ? ladder.TierFor(input.Rank!.EffectiveBandId, input.AssignedTierId) : null;
        string? nextTier = ladder.NextTier(yourTier);
        // When the next tier is a status tier and the player's is not, a missing baseline drops to
        // personal best or pro instead of returning a thin_cohort empty item.
        bool thinNextFallsBackToBest = ladder.IsStatusTier(nextTier) && !ladder.IsStatusTier(yourTier);
        // Duplicate outcomes for the same match and metric collapse to the last one in input
        // order.
        Dictionary<(Guid MatchGuid, string MetricId), GoalOutcomeLite> outcomes = (input.GoalOutcomes ?? [])
            .GroupBy(o => (o.MatchGuid, o.MetricId)).ToDictionary(g => g.Key, g => g.Last());

        PeerComparisonRules? peerRules = rules.PeerComparison;
        // The peer source is configured per game; with no peer rules or no game there is no peer
        // comparison at all.
        string? peerSource = peerRules is not null && input.Game is not null && peerRules.Sources.TryGetValue(input.Game, out string? configuredSource)
            ? configuredSource : null;
        // The corpus_model source uses the fitted model for this game.
        PeerPlacementModel? corpusModel = peerSource == "corpus_model" && input.PeerModels is not null && input.Game is not null
            && input.PeerModels.TryGetValue(input.Game, out PeerPlacementModel? fittedModel) ? fittedModel : null;
        // The user_percentile source borrows feature weights from the model of the game named in
        // its settings; peerRules is non-null here because peerSource is only set when it is.
        List<PeerFeature>? userWeights = peerSource == "user_percentile" && input.PeerModels is not null
            && input.PeerModels.TryGetValue(peerRules!.UserPercentile.WeightsFromGame, out PeerPlacementModel? weightsModel) ? weightsModel.Features : null;
        // Returns a peer reference only for players without ranked data and for metrics listed in
        // the peer rules; a corpus model takes priority over user-percentile weights.
        PeerReference? Peer(MetricDefinition metric, IReadOnlyList<MatchLite> withValue)
        {
            if (hasRankedData || peerRules is null
                || !peerRules.MetricIds.Contains(metric.MetricId, StringComparer.Ordinal))
            {
                return null;
            }
            if (corpusModel is not null)
            {
                return PeerComparison.FromCorpusModel(
                    corpusModel, metric.MetricId, analyzed, withValue, peerRules.MinMatches, cutoffs);
            }
            return userWeights is null ? null : PeerComparison.FromUserPercentile(
                input.Cells, input.Game!, userWeights, peerRules, metric.MetricId, analyzed, withValue, cutoffs);
        }

        List<GapItem> items = [];
        // Profile-only metrics are excluded; the rest qualify when coaching-visible or per-mode.
        foreach (MetricDefinition metric in input.Config.Metrics.Where(m => !m.ProfileOnly && (m.IsCoachingVisible || m.IsPerMode)))
        {
            // Keeps analyzed matches that carry the metric under the cutoffs with positive sample
            // weight, re-sorted oldest first; Item reverses this where it needs newest-first
            // order.
            List<MatchLite> metricAnalyzed = analyzed
                .Where(m => m.HasMetric(metric.MetricId, cutoffs) && m.SampleWeight(metric.MetricId) > 0)
                .OrderBy(m => m.StartTimeUtc).ThenBy(m => m.MatchGuid).ToList();
            // A metric with no usable sample yields no item at all rather than an empty item.
            if (metricAnalyzed.Count == 0)
            {
                continue;
            }

            if (!metric.IsPerMode)
            {
                items.Add(Item(metric, null, metricAnalyzed));
                continue;
            }

            // Matches without a mode id are dropped. Grouping ignores case, so "Ranked" and
            // "ranked" share one item; only modes where the metric is coaching-visible survive, in
            // case-insensitive order.
            foreach (IGrouping<string, MatchLite> byMode in metricAnalyzed
                .Where(m => !string.IsNullOrWhiteSpace(m.ModeId))
                .GroupBy(m => m.ModeId!, StringComparer.OrdinalIgnoreCase)
                .Where(g => metric.IsCoachingVisibleIn(g.Key))
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                items.Add(Item(metric, byMode.Key, [.. byMode]));
            }
        }

        // Non-empty items come first, then items with a distance before those without, larger
        // misses first, with metric id and mode id as tie-breakers. Example: distances 0.4, -0.1
        // and null sort as 0.4, -0.1, null.
        List<GapItem> result = items
            .OrderBy(i => i.EmptyReason is null ? 0 : 1)
            .ThenBy(i => i.Distance is null ? 1 : 0)
            .ThenByDescending(i => i.Distance ?? double.NegativeInfinity)
            .ThenBy(i => i.MetricId, StringComparer.Ordinal)
            .ThenBy(i => i.ModeId ?? string.Empty, StringComparer.OrdinalIgnoreCase)
            .ToList();

        MatchSnapshot? snapshot = null;
        // Uses the same filters as the window but is not limited by it, so a latest analyzed match
        // can exist even when the window holds no analyzed ones.
        MatchLite? latest = input.Matches
            .Where(m => CoachingLobby.InScope(m, input.LobbyScope) && m.IsAnalyzed && GoalEvaluator.CountsForGoals(m, input.Config))
            .OrderByDescending(m => m.StartTimeUtc)
            .ThenByDescending(m => m.MatchGuid)
            .FirstOrDefault();
        // The snapshot exists only in the insufficient-history state; once enough analyzed matches
        // accumulate it stays null.
        if (latest is not null && analyzedCount < minAnalyzed)
        {
            // Each card's baseline is the ranked-average P50; source game and provisional flag are
            // copied from the same cell only when a baseline was found.
            snapshot = new MatchSnapshot(
                latest.MatchGuid,
                latest.StartTimeUtc,
                latest.LobbyType,
                [.. SelectSnapshotMetrics(latest, input.Config.Metrics, cutoffs, id => RankedAverage(id)?.P50)
                    .Select(metric => metric with
                    {
                        BaselineSource = metric.RankedAverage is null ? null : RankedAverage(metric.MetricId)?.Game,
                        Provisional = metric.RankedAverage is null ? null : RankedAverage(metric.MetricId)?.Provisional,
                    })]);
        }

        return new GapSnapshot(input.LobbyScope, window, analyzedCount, minAnalyzed, hasRankedData, result)
        {
            RankState = rankState,
            Snapshot = snapshot,
        };

        // Builds one GapItem for a metric, optionally restricted to one mode, from its
        // chronological matches; empty items still carry sparkline points, goal eligibility and
        // starting target.
        GapItem Item(MetricDefinition metric, string? modeId, List<MatchLite> withValue)
        {
            // Goal-eligible in this mode and game, and when the metric pools goals, the pool over
            // newest-first values within the window must be reached.
            bool countsForGoal = metric.IsGoalEligibleIn(modeId, input.Game)
                && (metric.GoalPool is null || GoalPooling.Pool(metric, withValue.AsEnumerable().Reverse(), window).Reached);
            // Starting targets exist only for goal-eligible metrics; a peer starting value for the
            // metric is passed when one is configured.
            StartingTarget? starting = !metric.IsGoalEligibleIn(modeId, input.Game)
                ? null
                : StartingTargets.For(
                    metric,
                    withValue.AsEnumerable().Reverse(),
                    rules,
                    input.PeerStartingTargets is not null && input.PeerStartingTargets.TryGetValue(metric.MetricId, out double starterPeer)
                        ? starterPeer : null);
            // Keeps the newest points in chronological order, at least one. Example: 12 values
            // with 8 sparkline points skips 4; with fewer values than points nothing is skipped.
            // Points carry the recorded goal outcome and state when one exists.
            List<MetricPoint> points = withValue.Skip(Math.Max(0, withValue.Count - Math.Max(1, input.SparklinePoints)))
                .Select(m => outcomes.TryGetValue((m.MatchGuid, metric.MetricId), out GoalOutcomeLite outcome)
                    ? new MetricPoint(m.MatchGuid, m.StartTimeUtc, m.Metrics[metric.MetricId], m.LobbyType, outcome.Outcome)
                    {
                        GoalState = GoalEvaluator.States.FromLegacy(outcome.State, outcome.Outcome),
                    }
                    : new MetricPoint(m.MatchGuid, m.StartTimeUtc, m.Metrics[metric.MetricId], m.LobbyType))
                .ToList();

            // The window-level minimum is checked first, so have/need report analyzed matches
            // against the global minimum.
            if (analyzedCount < minAnalyzed)
            {
                return Empty(
                    metric,
                    input.LobbyScope,
                    window,
                    withValue.Count,
                    points,
                    EmptyInsufficientMatches,
                    analyzedCount,
                    minAnalyzed)
                    with
                    {
                        ModeId = modeId,
                        GoalEligible = countsForGoal,
                        Starting = starting,
                    };
            }

            // The per-metric minimum applies next; here have/need are this metric's sample count
            // against its own threshold.
            int pooledMin = Math.Max(1, metric.MinMatchesForBaseline);
            if (withValue.Count < pooledMin)
            {
                return Empty(metric, input.LobbyScope, window, withValue.Count, points, EmptyInsufficientMatches, withValue.Count, pooledMin)
                    with
                    {
                        ModeId = modeId,
                        GoalEligible = countsForGoal,
                        Starting = starting,
                    };
            }

            // Raw values only feed the count check for personal best; the current value is the
            // weighted aggregate.
            List<double> values = [.. withValue.Select(m => m.Metrics[metric.MetricId])];
            double currentValue = Pooling.Aggregate(
                metric.Aggregation,
                withValue.Select(m => m.Weighted(metric.MetricId)).ToList());
            // Personal best considers only matches meeting the best-minimum rule; with none it
            // stays null, which also keeps Best away from an empty list.
            List<double> best = [.. withValue.Where(m => PersonalBests.MeetsBestMinimum(m, metric.MetricId))
                .Select(m => m.Metrics[metric.MetricId])];
            double? yourBest = best.Count == 0 ? null : GapEngine.Best(metric.Direction, best);
            // Pro and playbook values are looked up per metric, not per mode.
            double? pro = input.ProBaselines is not null && input.ProBaselines.TryGetValue(metric.MetricId, out double proValue) ? proValue : null;
            double? playbook = input.PlaybookTargets is not null && input.PlaybookTargets.TryGetValue(metric.MetricId, out double target) ? target : null;
            // The mode mix is built only for ranked players; an empty mix makes every Cohort null
            // and UseFallback false.
            IReadOnlyList<(string Group, int Count)> mix = hasRankedData
                ? ModeMix(withValue, input.Config) : [];
            Dictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell>? fallback = metric.BaselineFallback ? fallbackTierCells : null;
            // The whole cell set switches at once, so your-band and next-band cohorts always come
            // from the same source.
            Dictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell> cells = UseFallback(
                tierCells, fallback, rules, metric.MetricId, yourTier, nextTier, mix) ? fallback! : tierCells;
            CohortValue? yourCohort = GapEngine.Cohort(cells, rules, metric.MetricId, yourTier, mix);
            CohortValue? nextCohort = GapEngine.Cohort(cells, rules, metric.MetricId, nextTier, mix);
            // Registration-only non-ranked players have no ladder; later placements use the
            // same ladder first and only retain this rung when that ladder remains undecided.
            BenchmarkCell? rankedAverage = hasRankedData ? null : RankedAverage(metric.MetricId);
            PeerReference? peer = Peer(metric, withValue);
            double? baseline;
            string? source;
            bool provisional = false;
            // Baseline precedence: next-band cohort, peer, ranked average, playbook, then the
            // thin-cohort and personal-best branch. Only cohort and ranked-average baselines can
            // be provisional.
            if (nextCohort is not null)
            {
                baseline = nextCohort.Value;
                source = ProvenanceNextBandMedian;
                provisional = nextCohort.Provisional;
            }
            else if (peer is not null)
            {
                baseline = peer.Value;
                source = "peer_group";
            }
            else if (rankedAverage is not null)
            {
                baseline = rankedAverage.P50;
                source = ProvenanceRankedAverage;
                provisional = rankedAverage.Provisional;
            }
            else if (playbook is not null)
            {
                baseline = playbook;
                source = ProvenancePlaybook;
            }
            else
            {
                // A ranked player whose next tier has no cohort gets thin_cohort unless a playbook
                // target exists or the next tier is a status tier.
                if (hasRankedData && nextTier is not null && !thinNextFallsBackToBest)
                {
                    return Empty(metric, input.LobbyScope, window, withValue.Count, points, EmptyThinCohort, null, null)
                        with
                        {
                            ModeId = modeId,
                            GoalEligible = countsForGoal,
                            Starting = starting,
                        };
                }

                // Personal best is used only with more than one value and when current is not
                // already at or past it. Example (higher): current 0.5, best 0.6 gives
                // (0.6-0.5)/0.6 ≈ 0.17 > 0, so best is the baseline; at 0.6 the distance is 0 and
                // pro is tried.
                if (values.Count > 1 && yourBest is not null
                    && !GapEngine.AlreadyBest(metric.Direction, currentValue, yourBest.Value))
                {
                    baseline = yourBest;
                    source = ProvenanceBest20;
                }
                else if (pro is not null)
                {
                    baseline = pro;
                    source = ProvenancePro;
                }
                else
                {
                    // With no baseline the item is not empty; its distance is null, so it sorts
                    // after items that have one.
                    baseline = null;
                    source = null;
                }
            }

            // Ranked players always get the band ladder, even when the baseline came from playbook
            // or pro; others get the ladder matching the chosen source, else you, best and pro.
            IReadOnlyList<LadderRung> ladderRungs = hasRankedData
                ? LadderA(metric, ladder, cells, rules, mix, yourTier, nextTier, currentValue, yourCohort, nextCohort)
                : source == "peer_group" ? LadderPeer(metric, currentValue, peer!)
                : source == ProvenanceRankedAverage ? LadderRankedAverage(metric, currentValue, rankedAverage!)
                : LadderB(metric, currentValue, yourBest, pro);
            double? distance = baseline is null ? null : GapEngine.Distance(metric.Direction, currentValue, baseline.Value);
            // A band-anchored item reports the game of the chosen cell set as its baseline source.
            bool bandAnchored = source == ProvenanceNextBandMedian
                || ladderRungs.Any(r => r.BandId is not null);

            // The three nulls are the empty reason, have and need, since this item is not empty.
            return new GapItem(
                metric.MetricId,
                metric.SkillArea,
                input.LobbyScope,
                window,
                withValue.Count,
                currentValue,
                baseline,
                source,
                ladderRungs,
                provisional,
                pro,
                points,
                null,
                null,
                null,
                distance)
                {
                    BaselineSource = source == "peer_group" ? peer!.Game
                        : source == ProvenanceRankedAverage ? rankedAverage!.Game
                        : bandAnchored ? GameOf(cells) : null,
                    ModeId = modeId,
                    GoalEligible = countsForGoal,
                    Starting = starting,
                    CoachReference = hasRankedData ? yourCohort?.Value
                        : peer is not null ? peer.Value : rankedAverage?.P50,
                    PooledN = withValue.All(m => m.SampleCount(metric.MetricId) is not null)
                        ? withValue.Sum(m => m.SampleCount(metric.MetricId)!.Value) : null,
                };
        }
    }

    /// <summary>
    /// Orders current metrics worst to best and freezes exactly three cards. A zero Ranked
    /// Average is an explicit zero baseline; only a truly missing value becomes null.
    /// </summary>
    public static IReadOnlyList<SnapshotMetric> SelectSnapshotMetrics(
        MatchLite match,
        IReadOnlyList<MetricDefinition> metrics,
        MetricCutoffs cutoffs,
        Func<string, double?> rankedAverage)
    {
        // Cutoffs is not checked here.
        ArgumentNullException.ThrowIfNull(match);
        ArgumentNullException.ThrowIfNull(metrics);
        ArgumentNullException.ThrowIfNull(rankedAverage);

        List<(SnapshotMetric Metric, double? Distance, int Ordinal)> candidates = [];
        for (int ordinal = 0; ordinal < metrics.Count; ordinal++)
        {
            MetricDefinition metric = metrics[ordinal];
            // Skips metrics whose direction is neither higher nor lower (zero-direction metrics
            // included), session-scoped or hidden metrics, and metrics the match lacks under the
            // cutoffs.
            if (metric.Direction is not ("higher" or "lower")
                || string.Equals(metric.Scope, "session", StringComparison.Ordinal)
                || !metric.IsCoachingVisible
                || !match.TryGetMetric(metric.MetricId, cutoffs, out double current))
            {
                continue;
            }

            // A zero baseline is kept as zero; Distance floors its denominator at 1e-9, so it
            // yields a very large magnitude instead of dividing by zero.
            double? baseline = rankedAverage(metric.MetricId);
            double? distance = baseline is null ? null : GapEngine.Distance(metric.Direction, current, baseline.Value);
            candidates.Add((new SnapshotMetric(metric.MetricId, current, baseline, metric.Direction), distance, ordinal));
        }

        // Three groups: positive distances worst first with config order as tie-breaker, then zero
        // or negative in config order, then missing baselines in config order. A null distance
        // fails both comparisons, so it lands only in the third group. Fewer than three cards come
        // back when fewer metrics qualify.
        return [.. candidates.Where(c => c.Distance > 0).OrderByDescending(c => c.Distance).ThenBy(c => c.Ordinal)
            .Concat(candidates.Where(c => c.Distance <= 0).OrderBy(c => c.Ordinal))
            .Concat(candidates.Where(c => c.Distance is null).OrderBy(c => c.Ordinal))
            .Take(SnapshotMetricCount)
            .Select(c => c.Metric)];
    }

    /// <summary>
    /// Aggregates one stored prefix without silently truncating it. Minimum history is a caller
    /// policy: 10 for current-season detail rows, 1 for old-season headline rows.
    /// </summary>
    public static double Aggregate(string aggregation, IReadOnlyList<double> chronologicalValues)
    {
        // An empty prefix throws instead of aggregating nothing.
        if (chronologicalValues.Count == 0)
        {
            throw new ArgumentException("empty", nameof(chronologicalValues));
        }
        // Every stored value gets an equal default weight.
        return Pooling.Aggregate(aggregation, chronologicalValues.Select(v => new WeightedValue(v)).ToList());
    }

    /// <summary>Median for an even value count is the average of the two central values.</summary>
    public static double Median(IReadOnlyList<double> values)
    {
        // Sorts a copy. Example: [4, 1, 3, 2] sorts to 1, 2, 3, 4, middle is 2, result (2 + 3) / 2
        // = 2.5. An empty list throws IndexOutOfRangeException.
        double[] sorted = [.. values.OrderBy(v => v)];
        int middle = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2d;
    }

    /// <summary>Extreme comes from direction; zero targets the smallest absolute value.</summary>
    public static double Best(string direction, IReadOnlyList<double> values) =>
        direction switch
        {
            "lower" => values.Min(),
            "zero" => values.OrderBy(Math.Abs).First(),
            _ => values.Max(),
        };

    /// <summary>Signed relative miss: positive is bad, negative is ahead of the target.</summary>
    public static double Distance(string direction, double yourValue, double target)
    {
        // The floor keeps a zero target finite. Examples: lower, 12 vs 10 gives 0.2; higher, 8 vs
        // 10 gives 0.2; zero, -3 vs 2 gives (3 - 2) / 2 = 0.5. Any unrecognised direction is
        // treated as higher.
        double denominator = Math.Max(Math.Abs(target), 1e-9);
        return direction switch
        {
            "lower" => (yourValue - target) / denominator,
            "zero" => (Math.Abs(yourValue) - Math.Abs(target)) / denominator,
            _ => (target - yourValue) / denominator,
        };
    }

    /// <summary>Distance at or below zero means the rung is already best and is skipped.</summary>
    public static bool AlreadyBest(string direction, double value, double baseline) =>
        Distance(direction, value, baseline) <= 0;

    /// <summary>
    /// One tier's mix-weighted median, with N summed across mode groups and provisional set if any
    /// contributing cell is provisional.
    /// </summary>
    private sealed record CohortValue(string TierId, double Value, int N, bool Provisional);

    /// <summary>
    /// Switches to fallback cells only when the own cells lack a next-band cohort and either the
    /// fallback has one, or the own cells also lack your band while the fallback has it.
    /// </summary>
    private static bool UseFallback(
        IReadOnlyDictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell> own,
        IReadOnlyDictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell>? fallback,
        CoachingRules rules,
        string metricId,
        string? yourTier,
        string? nextTier,
        IReadOnlyList<(string Group, int Count)> mix)
    {
        if (fallback is null || mix.Count == 0)
        {
            return false;
        }
        if (Cohort(own, rules, metricId, nextTier, mix) is not null)
        {
            return false;
        }
        return Cohort(fallback, rules, metricId, nextTier, mix) is not null
            || (Cohort(own, rules, metricId, yourTier, mix) is null && Cohort(fallback, rules, metricId, yourTier, mix) is not null);
    }

    /// <summary>
    /// Returns the game of whichever cell enumerates first, or null for an empty set.
    /// </summary>
    private static string? GameOf(IReadOnlyDictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell> cells) =>
        cells.Values.Select(c => c.Game).FirstOrDefault();

    /// <summary>
    /// Only ranked_play tier-level cells without a map; duplicate keys keep the first row seen.
    /// </summary>
    private static Dictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell> TierCells(IReadOnlyList<BenchmarkCell> cells)
    {
        Dictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell> lookup = [];
        // Match-only are exact-band counts. Ranked stays NULL here: its
        // symmetric 'all'/'global' fan-in is counted once without changing a deterministic
        // first-row-wins lookup; inventing a 'global' mode would widen that selection.
        foreach (BenchmarkCell cell in cells.Where(c => c.CohortLevel == "tier" && c.LobbyType == "ranked_play" && c.MapName is null))
        {
            lookup.TryAdd((cell.MetricId, cell.CohortBandId, cell.ModeGroup), cell);
        }
        return lookup;
    }

    /// <summary>
    /// The game-wide (<c>cohort_level = game</c>) Ranked Average cell per metric.
    /// The snapshot's metrics must appear in every consumer's scorecard, placed or not —
    /// unranked players and corpus-managed games have no rank ladder, where the tier
    /// cells never exist.
    /// </summary>
    private static Dictionary<string, BenchmarkCell> RankedAverageCells(
        IReadOnlyList<BenchmarkCell> cells)
    {
        // Only game-level "all"-band ranked_play cells with no mode group or map; the first cell
        // per metric wins.
        Dictionary<string, BenchmarkCell> lookup = new(StringComparer.Ordinal);
        foreach (BenchmarkCell cell in cells.Where(c =>
            c.CohortLevel == "game" && c.CohortBandId == "all" && c.LobbyType == "ranked_play"
            && c.ModeGroup is null && c.MapName is null))
        {
            lookup.TryAdd(cell.MetricId, cell);
        }
        return lookup;
    }

    private static BenchmarkCell? RankedAverage(
        IReadOnlyDictionary<string, BenchmarkCell> own, IReadOnlyDictionary<string, BenchmarkCell>? fallback,
        CoachingRules rules, string metricId)
    {
        // Sufficiency is required on both sides, so an insufficient primary cell falls through to
        // the fallback.
        if (own.TryGetValue(metricId, out BenchmarkCell? cell) && BenchmarkBuilder.IsSufficient(cell, rules))
        {
            return cell;
        }
        return fallback is not null && fallback.TryGetValue(metricId, out BenchmarkCell? alternate)
            && BenchmarkBuilder.IsSufficient(alternate, rules) ? alternate : null;
    }

    /// <summary>
    /// Counts matches per mode group, ordinal-sorted so the cohort iteration order and ladder
    /// output stay deterministic.
    /// </summary>
    private static IReadOnlyList<(string Group, int Count)> ModeMix(IReadOnlyList<MatchLite> matches, CoachingConfig config) =>
        matches.GroupBy(m => config.ModeGroupOf(m.ModeId))
            .Select(g => (g.Key, Count: g.Count()))
            .OrderBy(x => x.Key ?? string.Empty, StringComparer.Ordinal)
            .ToList();

    private static CohortValue? Cohort(
        IReadOnlyDictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell> tierCells,
        CoachingRules rules,
        string metricId,
        string? tierId,
        IReadOnlyList<(string Group, int Count)> mix)
    {
        if (tierId is null || mix.Count == 0)
        {
            return null;
        }
        // Each group's P50 is weighted by its share of matches. Example: mix (A,3),(B,1) with P50
        // 10 and 20 gives 10·3/4 + 20·1/4 = 12.5.
        int totalCount = mix.Sum(x => x.Count);
        double weighted = 0;
        int count = 0;
        bool provisional = false;
        foreach ((string group, int groupCount) in mix)
        {
            // One missing or insufficient group voids the whole cohort rather than reweighting the
            // rest.
            if (!tierCells.TryGetValue((metricId, tierId, group), out BenchmarkCell? cell)
                || !BenchmarkBuilder.IsSufficient(cell, rules))
            {
                return null;
            }
            weighted += cell.P50 * groupCount / totalCount;
            count += cell.N;
            provisional |= cell.Provisional;
        }
        return new CohortValue(tierId, weighted, count, provisional);
    }

    private static IReadOnlyList<LadderRung> LadderA(
        MetricDefinition metric,
        CohortLadder ladder,
        IReadOnlyDictionary<(string MetricId, string BandId, string ModeGroup), BenchmarkCell> tierCells,
        CoachingRules rules,
        IReadOnlyList<(string Group, int Count)> mix,
        string? yourTier,
        string? nextTier,
        double yourValue,
        CohortValue? yourCohort,
        CohortValue? nextCohort)
    {
        // The ladder holds you, your band, the next band, and the closest other tier by absolute
        // value gap, with ties broken by tier id.
        List<LadderRung> rungs =
        [
            new("you", "You", null, yourValue, null, false),
        ];
        if (yourCohort is not null)
        {
            rungs.Add(new LadderRung("your_band", ladder.TierLabel(yourCohort.TierId), yourCohort.TierId, yourCohort.Value, yourCohort.N, yourCohort.Provisional));
        }
        if (nextCohort is not null)
        {
            rungs.Add(new LadderRung("next_band", ladder.TierLabel(nextCohort.TierId), nextCohort.TierId, nextCohort.Value, nextCohort.N, nextCohort.Provisional));
        }

        CohortValue? closest = ladder.Tiers.Where(t => t.TierId != yourTier && t.TierId != nextTier)
            .Select(t => Cohort(tierCells, rules, metric.MetricId, t.TierId, mix))
            .OfType<CohortValue>().OrderBy(c => Math.Abs(c.Value - yourValue)).ThenBy(c => c.TierId, StringComparer.Ordinal).FirstOrDefault();
        if (closest is not null)
        {
            rungs.Add(new LadderRung("closest_band", ladder.TierLabel(closest.TierId), closest.TierId, closest.Value, closest.N, closest.Provisional));
        }

        return SortWorstToBest(metric.Direction, rungs);
    }

    /// <summary>
    /// Personal best appears as a rung even when it was not chosen as the baseline.
    /// </summary>
    private static IReadOnlyList<LadderRung> LadderB(
        MetricDefinition metric, double yourValue, double? best20, double? pro)
    {
        List<LadderRung> rungs =
        [
            new("you", "You", null, yourValue, null, false),
        ];
        if (best20 is not null)
        {
            rungs.Add(new LadderRung("best_20", "Your best", null, best20.Value, null, false));
        }
        if (pro is not null)
        {
            rungs.Add(new LadderRung("pro", "Pro baseline", null, pro.Value, null, false));
        }

        return SortWorstToBest(metric.Direction, rungs);
    }

    /// <summary>
    /// The peer rung is never marked provisional.
    /// </summary>
    private static IReadOnlyList<LadderRung> LadderPeer(
        MetricDefinition metric, double yourValue, PeerReference peer) =>
        SortWorstToBest(metric.Direction, [
            new LadderRung("you", "You", null, yourValue, null, false),
            new LadderRung("peer_group", "Players like you", null, peer.Value, peer.N, false),
        ]);

    private static IReadOnlyList<LadderRung> LadderRankedAverage(
        MetricDefinition metric, double yourValue, BenchmarkCell average) =>
        SortWorstToBest(metric.Direction, [
            new LadderRung("you", "You", null, yourValue, null, false),
            new LadderRung(RungRankedAverage, "Ranked average", null,
                average.P50, average.N, average.Provisional),
        ]);

    /// <summary>
    /// The sort is stable, so equal values keep insertion order with "you" first. Example (higher):
    /// you 5, band 6, next 7 stays 5, 6, 7; lower reverses that order; zero orders by absolute
    /// value descending.
    /// </summary>
    public static IReadOnlyList<LadderRung> SortWorstToBest(
        string direction,
        IReadOnlyList<LadderRung> rungs) =>
        direction switch
        {
            "lower" => rungs.OrderByDescending(r => r.Value).ToList(),
            "zero" => rungs.OrderByDescending(r => Math.Abs(r.Value)).ToList(),
            _ => rungs.OrderBy(r => r.Value).ToList(),
        };

    /// <summary>
    /// An empty item has no current value, baseline, source, rungs or pro value, but keeps
    /// sparkline points plus the reason and have/need counts.
    /// </summary>
    private static GapItem Empty(
        MetricDefinition metric,
        string lobbyScope,
        int window,
        int sample,
        IReadOnlyList<MetricPoint> points,
        string reason,
        int? have,
        int? need) =>
        new(
            metric.MetricId,
            metric.SkillArea,
            lobbyScope,
            window,
            sample,
            null,
            null,
            null,
            [],
            false,
            null,
            points,
            reason,
            have,
            need);
}
#pragma warning restore RKMAGIC004
