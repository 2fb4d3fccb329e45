
/*
 * Turns people's recent matches into peer benchmark cells: corpus rows are dropped, each user
 * keeps their newest qualifying matches, and users with too few matches carrying any peer metric
 * are left out. For each weighted feature and mode, every user's matches are pooled into one
 * value, and the spread of those values becomes a population cell. The population cells are stored
 * in a dictionary that the weighted user scoring then reads, so they must be built first. The
 * scores form their own cell, and users are placed into bands against it. Within each band,
 * per-metric, per-mode cells are built the same way.
 */
namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One user's matches, tagged with provenance. Corpus rows come from the mock
/// cohorts, never from people, so the builder must be able to drop them: a
/// population is people, and a user can only count once.
/// </summary>
public sealed record PeerUserMatch(int UserId, bool IsCorpus, MatchLite Match);

/// <summary>
/// Builds the rolling peer population: per-user percentiles of per-match means,
/// pooled one user one vote. Robust means a user's match count never decides
/// where they land.
/// </summary>
public static class PeerPercentileBuilder
{
    /// <summary>
    /// Returns an empty list when no peer metrics are configured. If no user gets a score, only the
    /// population cells are returned. game and cutoffs are not null-checked here.
    /// </summary>
    public static IReadOnlyList<BenchmarkCell> Build(
        string game,
        CoachingConfig config,
        IReadOnlyList<PeerUserMatch> matches,
        IReadOnlyList<PeerFeature> weights,
        MetricCutoffs cutoffs)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(matches);
        ArgumentNullException.ThrowIfNull(weights);

        var rules = config.Rules.PeerComparison;
        if (rules == null || rules.MetricIds.Count == 0)
            return Array.Empty<BenchmarkCell>();
        var percentileRules = rules.UserPercentile;
        // The same lookback coaching judges a person by; < 1 is clamped rather
        // than trusted.
        int window = Math.Max(1, config.Rules.GapWindowMatches);

        // Each entry holds one person and their windowed matches; later stages read only this
        // list, never the raw input.
        List<(int UserId, List<MatchLite> Bag)> usable = new();

        // Corpus rows are removed before grouping, so each group is exactly one person's real
        // matches.
        foreach (var person in matches.Where(m => !m.IsCorpus).GroupBy(m => m.UserId))
        {
            // Newest first, with ties broken by MatchGuid descending so the window is stable. With
            // a window of 20, a user with 35 qualifying matches keeps only their 20 newest.
            var bag = person.Select(m => m.Match)
                            .Where(m => m.IsAnalyzed && !m.IsSynthetic && !m.IsMockCohort
                                        && GoalEvaluator.CountsForGoals(m, config))
                            .OrderByDescending(m => m.StartTimeUtc).ThenByDescending(m => m.MatchGuid)
                            .Take(window).ToList();
            // One metric's formula failing must drop that metric, not the user.
            if (bag.Count(m => rules.MetricIds.Any(id => m.HasMetric(id, cutoffs)))
                < Math.Max(1, percentileRules.MinMatchesPerUser)) continue;
            // For example, with MinMatchesPerUser 5, a user whose 20-match bag has only 4 matches
            // carrying any peer metric is skipped entirely.
            usable.Add((person.Key, bag));
        }

        var cells = new List<BenchmarkCell>();
        if (usable.Count == 0) return cells;

        // metric × mode distributions over users.
        var population = new Dictionary<(string, string), BenchmarkCell>();
        foreach (var feature in weights)
        {
            // A feature without a ModeId gets a single "all" cohort. Otherwise there is one cohort
            // per distinct lower-cased, non-empty mode among matches that carry the metric, in
            // ordinal order so output is deterministic.
            var modes = feature.ModeId == null
                ? new[] { "all" }
                : usable.SelectMany(u => u.Bag)
                        .Where(m => m.HasMetric(feature.MetricId, cutoffs))
                        .Select(m => (m.ModeId ?? string.Empty).ToLowerInvariant())
                        .Where(m => m.Length > 0).Distinct().OrderBy(m => m, StringComparer.Ordinal).ToArray();
            foreach (var mode in modes)
            {
                var values = new List<double>();
                int matchCount = 0;
                foreach (var u in usable)
                {
                    var subset = mode == "all"
                        ? u.Bag : u.Bag.Where(m => string.Equals(m.ModeId, mode, StringComparison.OrdinalIgnoreCase)).ToList();
                    // A null result means this user has nothing to contribute for the metric and
                    // mode. They add neither a value nor a match count.
                    var v = PeerComparison.Pooled(subset, feature.MetricId, null, feature.Aggregation, cutoffs);
                    if (v == null) continue;
                    values.Add(v.Value);
                    // N counts only matches that actually carry the metric, while NPlayers (from
                    // values) counts users.
                    matchCount += subset.Count(m => m.HasMetric(feature.MetricId, cutoffs));
                }
                if (values.Count == 0) continue;
                var cell = Cell(game, feature.MetricId, "peer_population", mode, values, matchCount,
                                provisional: values.Count < percentileRules.Bands * percentileRules.MinUsersPerBand);
                // UserScore looks population cells up by this (metric, mode) key.
                population[(feature.MetricId, mode)] = cell;
                cells.Add(cell);
            }
        }

        // Band pools: the weighted score is re-pooled per user first, then
        // carved into quantiles.
        var scored = usable
            .Select(u => (u.UserId, u.Bag, Score: PeerComparison.UserScore(
                weights, u.Bag,
                (metric, mode) => population.TryGetValue((metric, mode), out var c) ? c : null, cutoffs)))
            .Where(s => s.Score != null).Select(s => (s.UserId, s.Bag, Score: s.Score!.Value)).ToList();
        // Users whose score is null drop out of banding. If none score, no score or band cells are
        // produced.
        if (scored.Count == 0) return cells;

        // Unlike metric cells, N here is every match in the scored users' bags, whether or not it
        // carries a metric.
        var scoreCell = Cell(game, "peer.score", "peer_population", "all",
            scored.Select(s => s.Score).ToList(), scored.Sum(s => s.Bag.Count),
            provisional: scored.Count < percentileRules.Bands * percentileRules.MinUsersPerBand);
        cells.Add(scoreCell);

        // Bands run from 1 to Bands. Each scored user is placed by comparing their score with the
        // score cell's distribution.
        foreach (int band in Enumerable.Range(1, percentileRules.Bands))
        {
            var inBand = scored.Where(s => PeerComparison.Band(s.Score, scoreCell) == band).ToList();
            foreach (var metricId in rules.MetricIds)
            {
                // Aggregation comes from the metric definitions — never restated here.
                string aggregation = config.Metrics.FirstOrDefault(m => m.MetricId == metricId)?.Aggregation ?? "mean";
                // Band cells are built per concrete mode only. There is no "all" cohort at band
                // level.
                foreach (var mode in inBand.SelectMany(u => u.Bag)
                             .Where(m => m.HasMetric(metricId, cutoffs))
                             .Select(m => (m.ModeId ?? string.Empty).ToLowerInvariant())
                             .Where(m => m.Length > 0).Distinct().OrderBy(m => m, StringComparer.Ordinal))
                {
                    var values = new List<double>();
                    int matchCount = 0;
                    foreach (var u in inBand)
                    {
                        var subset = u.Bag.Where(m => string.Equals(m.ModeId, mode, StringComparison.OrdinalIgnoreCase)).ToList();
                        var v = PeerComparison.Pooled(subset, metricId, null, aggregation, cutoffs);
                        if (v == null) continue;
                        values.Add(v.Value);
                        matchCount += subset.Count(m => m.HasMetric(metricId, cutoffs));
                    }
                    if (values.Count == 0) continue;
                    // Provisional if the band has fewer than MinUsersPerBand contributing users or
                    // fewer than MinMatchesPerBandCell matches carrying the metric.
                    cells.Add(Cell(game, metricId, "peer_band",
                        PeerComparison.BandCellId(band, mode), values, matchCount,
                        provisional: values.Count < percentileRules.MinUsersPerBand || matchCount < percentileRules.MinMatchesPerBandCell));
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// Packs per-user values into a lifetime, all-lobby, map-less cell that is not smoothed, tagged
    /// with the given cohort level.
    /// </summary>
    private static BenchmarkCell Cell(string game, string metricId, string level, string cohortId,
        List<double> userValues, int matches, bool provisional)
    {
        // Every user gets weight 1, so the percentiles rank users and are not skewed by how many
        // matches each has played.
        var weighted = userValues.Select(v => new WeightedValue(v, 1)).ToList();
        return new BenchmarkCell(
            Game: game, SeasonId: "lifetime", MetricId: metricId,
            CohortBandId: cohortId, LobbyType: "all", MapName: null,
            N: matches, NPlayers: userValues.Count,
            P10: Pooling.Percentile(weighted, 0.10), P25: Pooling.Percentile(weighted, 0.25),
            P50: Pooling.Percentile(weighted, 0.50), P75: Pooling.Percentile(weighted, 0.75),
            P90: Pooling.Percentile(weighted, 0.90), Mean: userValues.Average(),
            Provisional: provisional, Smoothed: false, SeededFromSeason: null)
        { CohortLevel = level };
    }
}
