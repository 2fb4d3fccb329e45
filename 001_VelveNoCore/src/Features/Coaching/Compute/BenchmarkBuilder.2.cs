namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>The builder's inputs: qualifying corpus rows plus the benchmark config, constrained to one game + season.</summary>
public sealed record BenchmarkBuildInput(
    string Game,
    string SeasonId,
    IReadOnlyList<BenchmarkInputRow> Rows,
    IReadOnlyList<MetricDefinition> Metrics,
    IReadOnlyList<BandConfig> Bands,
    CoachingRules Rules,
    IReadOnlyList<TierConfig>? Tiers = null,
    IReadOnlyList<BenchmarkCell>? PriorSeasonCells = null,
    // Admin/test-cohort global allow. Only the admin-preview endpoint forwards it;
    // pipeline + public indexes build with it off. Synthetic stays unconditional.
    bool AllowMockCohort = false,
    MetricCutoffs? Cutoffs = null);

/// <summary>The builder's output, plus the exclusion counters the run report logs.</summary>
public sealed record BenchmarkBuildResult(
    IReadOnlyList<BenchmarkCell> Cells, IReadOnlyDictionary<string, int> Exclusions, int Smoothed);

/// <summary>
/// Turns raw, qualifying corpus match rows into benchmark cells — the number every coaching insight
/// compares a player to, "how good is a player at this band or tier". Pure, no EF/DB, so the statistics
/// are tested directly.
/// A cell aggregates one metric over every matching match in the corpus. Band cells key by the band id
/// and carry N / NPlayers (distinct). Tier cells key by the matchmaking-tier ladder and also count the
/// corpus rows in NCorpus / NCorpusPlayers. A game-wide cell, the all-tiers rollup, carries CohortLevel
/// "game" and takes every row that resolves to a tier.
/// Each row also lands in its mode-group and map cells, alongside the cells without those cuts.
/// </summary>
public static class BenchmarkBuilder
{
    public const string LifetimeSeasonId = "lifetime";

    // The corpus baseline is ranked play.
    public const string CohortLobby = "ranked_play";

    public const string ExcludedSynthetic = "synthetic";
    public const string ExcludedMockCohort = "mock_cohort";
    public const string ExcludedNonRanked = "non_ranked";
    public const string ExcludedPlacement = "placement";
    public const string ExcludedInvalidBand = "invalid_band";
    public const string ExcludedSrDelta = "sr_delta";
    public const string ExcludedIncomplete = "incomplete";
    public const string ExcludedHardcore = "hardcore";
    public const string ExcludedUngradedMap = "ungraded_map";
    public const string ExcludedBeforeCutoff = "metric_before_cutoff";
    public const string ExcludedCorpusInvalidTier = "corpus_invalid_tier";
    public const string ExcludedCorpusBelowFloor = "corpus_below_floor";
    public const string ExcludedEditedMatchTotal = "edited_match_total";

    // Closed set of exclusion reasons reported by a build.
    private static readonly string[] ExclusionKeys =
        [ExcludedSynthetic, ExcludedMockCohort, ExcludedNonRanked, ExcludedPlacement, ExcludedInvalidBand,
         ExcludedSrDelta, ExcludedBeforeCutoff, ExcludedCorpusInvalidTier, ExcludedCorpusBelowFloor,
         ExcludedEditedMatchTotal, ExcludedIncomplete, ExcludedHardcore, ExcludedUngradedMap];

    /// <summary>Why a row stays out of the corpus (a closed-set reason), or null when it qualifies.</summary>
    public static string? Exclude(BenchmarkInputRow row, IReadOnlyDictionary<string, int> bandOrder,
                                  int srDeltaCeiling, bool allowMockCohort = false,
                                  CohortLadder? ladder = null, string? corpusFloorTierId = null)
    {
        // The checks run in a fixed order and the first match is the only reason counted, so each
        // excluded row adds to exactly one counter.
        if (row.IsSynthetic) return ExcludedSynthetic;
        // Admin/test-cohort rows are validation evidence, never corpus data unless explicitly allowed.
        if (row.IsMockCohort && !allowMockCohort) return ExcludedMockCohort;
        if (row.IsHardcore) return ExcludedHardcore;
        if (UngradedMaps.Note(row.Game, row.MapName) is not null) return ExcludedUngradedMap;
        // Only competitive lobbies make an apples-to-apples corpus row.
        if (!PrivateMatchClasses.IsCompetitiveLobby(row.LobbyType, row.PrivateMatchClass)) return ExcludedNonRanked;
        // A match whose every result is captured is the only kind the metrics build completely; an
        // incomplete match is left out of any corpus or it skews the metrics built from what is there.
        if (!row.IsComplete) return ExcludedIncomplete;
        // Corpus rows gate on their assigned tier: it must be on the ladder and not below the corpus floor tier.
        if (row.IsCorpus)
        {
            // A corpus row with no assigned tier, or built without a ladder, gets a null order and
            // is excluded as an invalid tier.
            var tierOrder = row.AssignedTierId is null || ladder is null
                ? null : ladder.TierOrder(row.AssignedTierId);
            if (tierOrder is null) return ExcludedCorpusInvalidTier;
            var floorOrder = corpusFloorTierId is null || ladder is null
                ? null : ladder.TierOrder(corpusFloorTierId);
            // When there is no floor tier, or it is not on the ladder, the floor check is skipped
            // and the row qualifies.
            return floorOrder is not null && tierOrder.Value < floorOrder.Value
                ? ExcludedCorpusBelowFloor : null;
        }
        // Corpus rows return above, so the placement, band and SR-delta checks apply only to
        // non-corpus rows.
        if (row.IsPlacement) return ExcludedPlacement;
        if (string.IsNullOrEmpty(row.EffectiveBandId) || !bandOrder.ContainsKey(row.EffectiveBandId)) return ExcludedInvalidBand;
        // A missing SrDelta passes, and only a magnitude strictly above the ceiling excludes the
        // row. With a ceiling of 50, a delta of -50 stays and -51 is excluded.
        return row.SrDelta is not null && Math.Abs(row.SrDelta.Value) > srDeltaCeiling ? ExcludedSrDelta : null;
    }

    /// <summary>A cell needs ProvisionalMinMatches/Players; any non-game cell may instead meet the corpus-credibility floor.</summary>
    public static bool IsSufficient(BenchmarkCell cell, CoachingRules rules) =>
        cell.N >= rules.ProvisionalMinMatches && cell.NPlayers >= rules.ProvisionalMinPlayers
        || cell.CohortLevel != "game" && MeetsCorpusFloor(cell, rules);

    /// <summary>
    /// The corpus-credibility floor: enough distinct corpus players and at least the minimum number of
    /// corpus matches (never fewer than one). Disabled when the player minimum is zero.
    /// </summary>
    public static bool MeetsCorpusFloor(BenchmarkCell cell, CoachingRules rules) =>
        rules.CorpusMinPlayers > 0 && cell.NCorpusPlayers >= rules.CorpusMinPlayers && cell.NCorpus >= Math.Max(1, rules.CorpusMinMatches);

    /// <summary>Linear-interpolation percentile of a sorted (ascending) array, p in [0,1].</summary>
    public static double Percentile(double[] sortedAscending, double p)
    {
        // An empty array has no percentile, so it throws instead of returning a default that
        // callers could mistake for a real benchmark.
        if (sortedAscending.Length == 0) throw new ArgumentException("empty", nameof(sortedAscending));
        if (sortedAscending.Length == 1) return sortedAscending[0];
        // p is scaled onto index space 0..Length-1, so p=0 gives the first value and p=1 the last.
        // Example: 5 values and p=0.25 give rank 1.0, which is exactly index 1; p=0.10 gives rank
        // 0.4, which is 40% of the way from index 0 to index 1.
        var rank = p * (sortedAscending.Length - 1);
        var lo = (int)Math.Floor(rank);
        var hi = (int)Math.Ceiling(rank);
        // When rank is a whole number, lo and hi are the same index, so that value is returned
        // without interpolating.
        if (lo == hi) return sortedAscending[lo];
        var frac = rank - lo;
        return sortedAscending[lo] + ((sortedAscending[hi] - sortedAscending[lo]) * frac);
    }

    /// <summary>
    /// The cell tables: one cell per cohort x metric x game x season, keyed by the cohort level
    /// (band/tier/game), the band or tier id, the lobby, the mode group and the map. Qualifying rows land
    /// in every grouping they belong to; corpus rows feed tier and game cells but never band cells.
    /// Medians are then smoothed along the rank ladder and thin cells are seeded from the prior season.
    /// </summary>
    public static BenchmarkBuildResult Build(BenchmarkBuildInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        // Every reason starts at zero, so the report always lists the full closed set, including
        // reasons with no rows.
        var exclusions = ExclusionKeys.ToDictionary(static k => k, static _ => 0, StringComparer.Ordinal);
        var bandOrder = input.Bands.ToDictionary(static b => b.BandId, static b => b.Order, StringComparer.Ordinal);
        var ladder = CohortLadder.From(input.Bands, input.Tiers);
        var cutoffs = input.Cutoffs ?? MetricCutoffs.From(input.Metrics);
        var directions = input.Metrics.ToDictionary(static m => m.MetricId, static m => m.Direction, StringComparer.Ordinal);
        var perFight = input.Metrics.Where(static m => m.PerFight).Select(static m => m.MetricId).ToHashSet(StringComparer.Ordinal);
        var profileOnly = input.Metrics.Where(static m => m.ProfileOnly).Select(static m => m.MetricId).ToHashSet(StringComparer.Ordinal);
        var ceiling = input.Rules.SrDeltaIntegrityCeiling;

        var buckets = new Dictionary<CellKey, Bucket>();

        foreach (var row in input.Rows)
        {
            var excluded = Exclude(row, bandOrder, ceiling, input.AllowMockCohort, ladder, input.Rules.CorpusFloorTierId);
            // Each row is checked once, before any metric is read, so a row-level exclusion counts
            // once per row. The per-metric counters below count once per metric instead.
            if (excluded is not null) { exclusions[excluded]++; continue; }

            // A corpus row lands only in its assigned tier; other rows land in their band and the tier it maps to.
            var tierId = row.IsCorpus ? row.AssignedTierId : ladder.TierFor(row.EffectiveBandId, row.AssignedTierId);
            List<(string Level, string BandId)> levels = [];
            // Corpus rows never enter band cells, which keeps band N and NPlayers limited to
            // non-corpus play.
            if (!row.IsCorpus) levels.Add(("band", row.EffectiveBandId));
            if (tierId is not null) levels.Add(("tier", tierId));
            // The null entry always puts the row in the uncut cell too. A blank mode group or map
            // adds no extra cut.
            string?[] modeGroups = string.IsNullOrWhiteSpace(row.ModeGroup) ? [null] : [null, row.ModeGroup];
            string?[] maps = string.IsNullOrWhiteSpace(row.MapName) ? [null] : [null, row.MapName];

            foreach (var (metricId, raw) in row.Metrics)
            {
                // NaN and infinite values are dropped silently without an exclusion counter, so
                // they cannot poison the means and percentiles.
                if (double.IsNaN(raw) || double.IsInfinity(raw)) continue;
                if (profileOnly.Contains(metricId)) continue;   // profile-only metrics never build corpus cells
                // Its own era's cutoff: a newer metric must not withdraw the rows its era built.
                DateTime? computedAt = row.MetricComputedAtUtc is not null && row.MetricComputedAtUtc.TryGetValue(metricId, out var at) ? at : null;
                if (!cutoffs.Admits(metricId, computedAt))
                {
                    exclusions[ExcludedBeforeCutoff]++;
                    continue;
                }
                // Edited uploads only contribute per-fight metrics, never match totals.
                if (row.IsEditedUpload && !perFight.Contains(metricId))
                {
                    exclusions[ExcludedEditedMatchTotal]++;
                    continue;
                }
                // An observation is weighted by its sample, so a short match carries less than a long one.
                double w = Pooling.WeightOf(row.MetricSampleCounts is not null && row.MetricSampleCounts.TryGetValue(metricId, out var sampleCount) ? sampleCount : null);
                // Rows are also skipped silently when the weight is zero or negative, for example
                // when there is no sample count.
                if (w <= 0d) continue;              // no sample, no cell
                var value = CountRatios.Weighted(metricId, raw, w, row.Counts);

                foreach (var (level, bandId) in levels)
                    foreach (var modeGroup in modeGroups)
                        foreach (var map in maps)
                            Add(buckets, new CellKey(level, metricId, bandId, CohortLobby, modeGroup, map), row.UserId, value, row.IsCorpus);

                // Game-wide rollup: every row that resolves to a tier, pooled across all tiers.
                if (tierId is not null)
                    Add(buckets, new CellKey("game", metricId, "all", CohortLobby, null, null), row.UserId, value, row.IsCorpus);
            }
        }

        var cells = new Dictionary<CellKey, BenchmarkCell>();
        foreach (var (key, bucket) in buckets)
        {
            var values = bucket.Values;   // every observation: the raw distribution and its n
            // For count-ratio metrics, percentiles are taken over each player's mean with weight
            // 1. A player with many matches therefore counts once and cannot dominate the spread.
            // N and the mean still use every observation.
            var percentileValues = CountRatios.IsCountRatio(key.MetricId)
                ? bucket.ByUser.Values.Select(static v => new WeightedValue(Pooling.Mean(v), 1d)).ToList()
                : values;
            var cell = new BenchmarkCell(
                input.Game, input.SeasonId, key.MetricId, key.CohortId, key.LobbyType, key.MapName,
                values.Count, bucket.Users.Count,
                Pooling.Percentile(percentileValues, 0.10), Pooling.Percentile(percentileValues, 0.25),
                Pooling.Percentile(percentileValues, 0.50), Pooling.Percentile(percentileValues, 0.75),
                Pooling.Percentile(percentileValues, 0.90),
                Pooling.Mean(values), false, false, null)
            {
                CohortLevel = key.Level, ModeGroup = key.ModeGroup,
                NCorpus = bucket.CorpusValues, NCorpusPlayers = bucket.CorpusUsers.Count
            };
            // Provisional is decided before smoothing and seeding. Smoothing changes only P50 and
            // Smoothed, so the flag stays as computed here.
            cells[key] = cell with { Provisional = !IsSufficient(cell, input.Rules) };
        }

        // Band cells climb the band ladder; tier cells climb the tier order; game-wide cells have no rung.
        int? OrderOf(BenchmarkCell c) => c.CohortLevel switch
        {
            "tier" => ladder.TierOrder(c.CohortBandId),
            "game" => null,
            _ => bandOrder.TryGetValue(c.CohortBandId, out var o) ? o : null
        };

        // Direction-respecting smoothing along the rank ladder.
        var smoothed = SmoothP50(cells, OrderOf, directions);

        // Prior-season seeding: where this season has no cell, carry last season's value instead,
        // flagged provisional + seeded.
        if (input.PriorSeasonCells is { Count: > 0 })
        {
            foreach (var prior in input.PriorSeasonCells)
            {
                // A prior cell from the same season is skipped so that a season cannot seed
                // itself.
                if (string.Equals(prior.SeasonId, input.SeasonId, StringComparison.Ordinal)) continue;
                var key = KeyOf(prior);
                // Seeds fill only the keys this season left empty. A real cell, even a provisional
                // one, is never replaced.
                if (cells.ContainsKey(key)) continue;
                // An existing SeededFromSeason is kept, so a value carried across several seasons
                // still names the season it first came from.
                cells[key] = prior with { Game = input.Game, SeasonId = input.SeasonId, Provisional = true, SeededFromSeason = prior.SeededFromSeason ?? prior.SeasonId };
            }
        }

        var list = cells.Values.OrderBy(static c => c.MetricId, StringComparer.Ordinal).ThenBy(static c => c.CohortLevel, StringComparer.Ordinal)
            .ThenBy(static c => c.LobbyType, StringComparer.Ordinal).ThenBy(static c => c.ModeGroup ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(static c => c.MapName ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(c => OrderOf(c) ?? int.MaxValue).ToList();
        return new BenchmarkBuildResult(list, exclusions, smoothed);
    }

    /// <summary>The cell a prior-season seed corresponds to (its other season replaced by the target's).</summary>
    public static CellKey KeyOf(BenchmarkCell cell) => new(cell.CohortLevel, cell.MetricId, cell.CohortBandId, cell.LobbyType, cell.ModeGroup, cell.MapName);

    private static void Add(Dictionary<CellKey, Bucket> buckets, CellKey key, int userId, WeightedValue value, bool isCorpus)
    {
        if (!buckets.TryGetValue(key, out var bucket)) { bucket = new Bucket(); buckets[key] = bucket; }
        // Users is a set, so a player who shows up in many matches is counted once in NPlayers
        // while every observation is added to Values.
        bucket.Users.Add(userId);
        bucket.Values.Add(value);
        if (!bucket.ByUser.TryGetValue(userId, out var userValues)) { userValues = []; bucket.ByUser[userId] = userValues; }
        userValues.Add(value);
        // CorpusValues counts observations, while CorpusUsers counts distinct corpus players.
        if (isCorpus) { bucket.CorpusUsers.Add(userId); bucket.CorpusValues++; }
    }

    private sealed class Bucket
    {
        public int CorpusValues { get; set; }
        public HashSet<int> Users { get; } = [];
        public List<WeightedValue> Values { get; } = [];
        public Dictionary<int, List<WeightedValue>> ByUser { get; } = [];
        public HashSet<int> CorpusUsers { get; } = [];
    }

    // One cell's grouping: cohort level, metric, band/tier id, lobby, mode group and map.
    public readonly record struct CellKey(string Level, string MetricId, string CohortId, string LobbyType, string? ModeGroup, string? MapName);

    /// <summary>
    /// The direction-respecting smoothing pass: order each ladder by rank and replace the p50 vector with
    /// its weighted isotonic regression (non-decreasing for higher-is-better metrics, non-increasing for
    /// lower-is-better ones), so medians never reverse along the rank ladder. Groups by (Level, MetricId,
    /// LobbyType, ModeGroup, MapName); cells without an order (orderOf returns null) are never smoothed.
    /// Returns the number of cells whose p50 moved.
    /// </summary>
    public static int SmoothP50(Dictionary<CellKey, BenchmarkCell> cells, Func<BenchmarkCell, int?> orderOf, IReadOnlyDictionary<string, string> directions)
    {
        var moved = 0;
        var view = cells.Values.Where(c => orderOf(c) is not null).ToList();
        foreach (var group in view.GroupBy(c => (c.CohortLevel, c.MetricId, c.LobbyType, c.ModeGroup, c.MapName)).ToList())
        {
            // Metrics with no known direction, or a direction other than "higher" or "lower", are
            // left unsmoothed.
            if (!directions.TryGetValue(group.Key.MetricId, out var direction)) continue;
            var ascending = direction switch
            {
                "higher" => true,
                "lower" => false,
                _ => (bool?)null
            };
            if (ascending is null) continue;

            // The ladder is ordered by rung; the null-forgiving operator is sound because the view
            // keeps only cells that have an order.
            var ladder = group.OrderBy(c => orderOf(c)!.Value).ToList();
            // A single rung has nothing to be monotone against.
            if (ladder.Count < 2) continue;

            var values = ladder.Select(static c => c.P50).ToArray();
            // The weight is the cell's match count, floored at 1, so a cell with N = 0 still takes
            // part in pooling instead of dividing by a zero total weight.
            var weights = ladder.Select(static c => (double)Math.Max(1, c.N)).ToArray();
            var smoothedValues = Isotonic(values, weights, ascending.Value);

            for (var i = 0; i < ladder.Count; i++)
            {
                // A tolerance of 1e-9 stops floating-point noise from pooling being counted as a
                // move, and the Smoothed flag is set only on cells whose p50 really changed.
                if (!(Math.Abs(smoothedValues[i] - ladder[i].P50) > 1e-9)) continue;
                cells[KeyOf(ladder[i])] = ladder[i] with { P50 = smoothedValues[i], Smoothed = true };
                moved++;
            }
        }
        return moved;
    }

    // Standard pool-adjacent-violators: merge any adjacent pair that violates monotonicity by combining
    // them into a weighted mean over the pair, then walk them again until the whole sequence is monotone
    // (e.g. [1, 0.5, 2] with equal weights pools to [0.75, 0.75, 2]). The weight is each cell's sample size,
    // so a thinner cell yields to the one it is being reconciled with.
    /// <summary>Isotonic (non-decreasing if increasing, else non-increasing) regression of values, weighted.</summary>
    public static double[] Isotonic(double[] values, double[] weights, bool increasing)
    {
        var n = values.Length;
        if (n == 0) return [];
        // Pool in "non-decreasing" space: a non-increasing fit is just a non-decreasing fit of the negated values.
        var sign = increasing ? 1d : -1d;
        var blockValues = new List<double>(n);
        var blockWeights = new List<double>(n);
        var blockCounts = new List<int>(n);

        for (var i = 0; i < n; i++)
        {
            // Values are negated before pooling when the fit is decreasing, and the sign is
            // reapplied on output, so one non-decreasing routine serves both directions.
            blockValues.Add(sign * values[i]);
            blockWeights.Add(weights[i]);
            blockCounts.Add(1);

            // Merging runs back through the earlier blocks, because a newly pooled block can fall
            // below the block before it. The check is strict, so equal neighbours stay as separate
            // blocks.
            while (blockValues.Count >= 2 && blockValues[^2] > blockValues[^1])
            {
                var combinedWeight = blockWeights[^2] + blockWeights[^1];
                var combinedValue = ((blockValues[^2] * blockWeights[^2]) + (blockValues[^1] * blockWeights[^1])) / combinedWeight;
                var combinedCount = blockCounts[^2] + blockCounts[^1];

                blockValues.RemoveAt(blockValues.Count - 1);
                blockWeights.RemoveAt(blockWeights.Count - 1);
                blockCounts.RemoveAt(blockCounts.Count - 1);

                blockValues[^1] = combinedValue;
                blockWeights[^1] = combinedWeight;
                blockCounts[^1] = combinedCount;
            }
        }

        // Each block's value is written once for every original position it absorbed, so the
        // result has the same length and order as the input.
        var result = new double[n];
        var idx = 0;
        for (var b = 0; b < blockValues.Count; b++)
            for (var k = 0; k < blockCounts[b]; k++)
                result[idx++] = sign * blockValues[b];
        return result;
    }
}
