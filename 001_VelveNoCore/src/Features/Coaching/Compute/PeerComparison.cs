using System.Text.Json;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Where the player's (<c>game</c>, <c>mode</c>) level sits against players on the reference
/// ladder.
/// <para>
/// The corpus-model path computes a placement index, a linear model over the player's pooled
/// features; a feature that is absent in this window contributes no term. The ladder group
/// whose order is nearest that index, among the groups with a usable cell for every mode the
/// player played, supplies the reference value: its cells' medians, weighted by the player's
/// mode mix.
/// </para>
/// <para>
/// The user-percentile path scores the player against the population lines of each
/// feature, places the score in one of the population's quartile bands, and reads that band's
/// cells for the compared metric, again weighted by the player's mode mix.
/// </para>
/// </summary>
public static class PeerComparison
    {
        /// <summary><c>provenance.source</c> of the corpus-model reference.</summary>
        public const string ProvenancePeerGroup = "peer_group";

        /// <summary><c>rung.id</c> of the corpus-model reference.</summary>
        public const string RungPeerGroup = "peer_group";

        /// <summary>The user-facing name of the comparison.</summary>
        public const string RungLabel = "Players like you";

        /// <summary><c>PeerReference.Source</c> of the corpus-model path.</summary>
        public const string SourceCorpusModel = "corpus_model";

        /// <summary>The user's band — a per-user placement.</summary>
        public const string SourceUserPercentile = "user_percentile";

        /// <summary><c>peer_benchmarks.cohort_level</c> an addressed population line carries.</summary>
        public const string LevelPopulation = "peer_population";

        /// <summary><c>peer_benchmarks.cohort_level</c> this module reads.</summary>
        public const string LevelBand = "peer_band";

        /// <summary>The feature every level carries: the level itself.</summary>
        public const string ScoreMetricId = "peer.score";

        /// <summary><c>cohort_band_id</c>'s all-modes coordinate.</summary>
        public const string AllModes = "all";

        /// <summary>
        /// The sources, in the order the file supplies them.
        /// </summary>
        public static readonly IReadOnlyList<string> Sources = ["corpus_model", "user_percentile"];

        /// <summary>
        /// How far apart the player sits from the population median, in the population's own
        /// units (the interquartile range scaled to a standard deviation). <c>null</c> where the
        /// benchmark carries no spread.
        /// </summary>
        public static double? RobustZ(double value, BenchmarkCell population)
        {
            // 1.349 is the interquartile range of a standard normal, so the quotient estimates a
            // standard deviation; e.g. P25 10, P75 23.49 gives scale 10.
            var scale = (population.P75 - population.P25) / 1.349;
            // A zero or negative spread returns null rather than dividing, so a flat benchmark
            // drops out of scoring instead of giving an infinite z.
            return scale > 1e-9 ? (value - population.P50) / scale : null;
        }

        /// <summary>The level's addressed line for a metric, e.g. <c>"q3:all"</c>.</summary>
        public static string BandCellId(int band, string modeId) => $"q{band}:{modeId}";

        /// <summary>
        /// The window's mix — mode to match count — in coordinate order, so a mix and its line
        /// always read in the same sequence.
        /// </summary>
        public static IReadOnlyList<(string ModeId, int Matches)> ModeMix(IEnumerable<MatchLite> matches)
            => [.. matches
                .Select(m => (m.ModeId ?? string.Empty).ToLowerInvariant())
                .GroupBy(m => m)
                .Select(g => (ModeId: g.Key, Matches: g.Count()))
                .OrderBy(x => x.ModeId, StringComparer.Ordinal)];

        /// <summary>
        /// Pools one metric over the window, optionally restricted to one mode matched
        /// case-insensitively. Rows the cutoffs exclude and rows with zero weight are dropped; null
        /// when nothing is left, so callers treat the feature as absent.
        /// </summary>
        public static double? Pooled(
            IEnumerable<MatchLite> window,
            string metricId,
            string? modeId,
            string aggregation,
            MetricCutoffs cutoffs)
        {
            // Oldest first by construction, not by the caller's ordering.
            var rows = window
                .Where(m => modeId is null || string.Equals(m.ModeId, modeId, StringComparison.OrdinalIgnoreCase))
                .OrderBy(m => m.StartTimeUtc)
                .ThenBy(m => m.MatchGuid)
                .Select(m => m.TryGetMetric(metricId, cutoffs, out var v)
                    ? CountRatios.Weighted(metricId, v, m.SampleWeight(metricId), m.GoalOpportunities)
                    : (WeightedValue?)null)
                .Where(v => v is { Weight: > 0 })
                .Select(v => v!.Value)
                .ToList();

            // Rows arrive in start-time order with the match guid breaking ties, so an
            // order-sensitive aggregation gives the same result for any input order.
            return rows.Count == 0 ? null : Pooling.Aggregate(aggregation, rows);
        }

        /// <summary>The placement index v — the features' weighted sum, in z units.</summary>
        public static double PlacementIndex(
            PeerPlacementModel model,
            IReadOnlyList<MatchLite> window,
            MetricCutoffs cutoffs)
        {
            // Starts at the intercept; with no feature pooled, the index equals the intercept.
            var index = model.Intercept;
            foreach (var feature in model.Features)
            {
                var value = Pooled(window, feature.MetricId, feature.ModeId, feature.Aggregation, cutoffs);
                // A feature with no pooled value adds no term, which places the player as if that
                // feature sat at its mean. The sd check also guards models that were built in code
                // rather than through Validate.
                if (value is double v && feature.Sd > 0)
                    index += feature.Weight * (v - feature.Mean) / feature.Sd;
            }

            return index;
        }

        /// <summary>
        /// Over the corpus model: the level the player's own mix allocates to, read off
        /// the ladder group nearest the placement index. <c>null</c> where the window cannot place
        /// them — no modeled mode, or too thin.
        /// </summary>
        public static PeerReference? FromCorpusModel(
            PeerPlacementModel model,
            string metricId,
            IReadOnlyList<MatchLite> window,
            IReadOnlyList<MatchLite> valueMatches,
            int minMatches,
            MetricCutoffs cutoffs)
        {
            // A minMatches of zero or below still requires one match, so the mode-mix weights
            // below never divide by a zero total.
            if (valueMatches.Count < Math.Max(1, minMatches)) return null;

            var mix = ModeMix(valueMatches);
            // The index is computed over the whole window, while the mode mix comes only from the
            // matches that carry the compared metric.
            var index = PlacementIndex(model, window, cutoffs);

            // Every mode present must be modeled; among the groups that are, the one whose order
            // is nearest the index wins, the lower order breaking ties.
            var best = model.Groups
                .Select(g => (Group: g, Cells: mix.Select(x => model.CellFor(g.GroupId, metricId, x.ModeId)).ToList()))
                .Where(g => g.Cells.All(c => c is not null))
                .OrderBy(g => Math.Abs(g.Group.Order - index))
                .ThenBy(g => g.Group.Order)
                .FirstOrDefault();

            // Default tuple with a null group: no group had a floor-clearing cell for every mode
            // in the mix.
            if (best.Group is null) return null;

            // Each mode's P50 is weighted by its share of matches; e.g. mixes of 3 and 1 with P50s
            // 10 and 20 give 0.75·10 + 0.25·20 = 12.5.
            var total = mix.Sum(x => x.Matches);
            var value = 0.0;
            var n = 0;
            for (var i = 0; i < mix.Count; i++)
            {
                value += best.Cells[i]!.P50 * mix[i].Matches / total;
                // N sums the cells' matches across modes, not the player's matches.
                n += best.Cells[i]!.Matches;
            }

            // ModelVersion tags the result with the model that produced it.
            return new PeerReference(SourceCorpusModel, model.Game, value, n, model.ModelVersion);
        }

        /// <summary>
        /// The user's score over every feature the game carries, on the unclipped weighted
        /// distance. A feature with no scorable value stays out: over a mix, each mode is scored
        /// against that mode's own line and weighted by its match count.
        /// </summary>
        public static double? UserScore(
            IReadOnlyList<PeerFeature> weights,
            IReadOnlyList<MatchLite> window,
            Func<string, string, BenchmarkCell?> population,
            MetricCutoffs cutoffs)
        {
            var score = 0.0;
            var scored = false;
            foreach (var feature in weights)
            {
                // A mode-less feature is scored once on the pooled window against the all-modes
                // population line.
                if (feature.ModeId is null)
                {
                    var p = Pooled(window, feature.MetricId, null, feature.Aggregation, cutoffs);
                    if (p is double v && population(feature.MetricId, AllModes) is { } cell
                        && RobustZ(v, cell) is double z)
                    {
                        score += feature.Weight * z;
                        scored = true;
                    }
                }
                else
                {
                    var weighted = 0.0;
                    var matches = 0;
                    // Only modes where the metric survives the cutoffs count, so pre-cutoff
                    // matches do not inflate a mode's weight.
                    foreach (var (modeId, n) in ModeMix(window.Where(m => m.HasMetric(feature.MetricId, cutoffs))))
                    {
                        // A mode missing its population line, its pooled value or a spread is
                        // skipped, and its matches leave the denominator as well.
                        if (population(feature.MetricId, modeId) is not { } cell) continue;
                        if (Pooled(window, feature.MetricId, modeId, feature.Aggregation, cutoffs) is not { } v
                            || RobustZ(v, cell) is not double z)
                            continue;
                        weighted += z * n;
                        matches += n;
                    }

                    // A feature with no scorable mode contributes nothing, and it does not count
                    // toward scored.
                    if (matches > 0)
                    {
                        score += feature.Weight * weighted / matches;
                        scored = true;
                    }
                }
            }

            // Null rather than zero when nothing scored, so a player with no data is not placed at
            // the median.
            return scored ? score : null;
        }

        /// <summary>The band as the cell's <c>(band)</c> spelling counts it — <c>1..4</c>.</summary>
        public static int Band(double score, BenchmarkCell scoreCell)
            => 1
             + (score > scoreCell.P25 ? 1 : 0)
             + (score > scoreCell.P50 ? 1 : 0)
             + (score > scoreCell.P75 ? 1 : 0);

        /// <summary>
        /// Over the user-percentile revision: the user's score places them in
        /// a band of their own population, and that band's cells give the reference value.
        /// <c>valueMatches</c> are the matches carrying the compared metric, exactly as over the
        /// corpus model.
        /// </summary>
        public static PeerReference? FromUserPercentile(
            IReadOnlyList<BenchmarkCell> cells,
            string game,
            IReadOnlyList<PeerFeature> weights,
            PeerComparisonRules rules,
            string metricId,
            IReadOnlyList<MatchLite> window,
            IReadOnlyList<MatchLite> valueMatches,
            MetricCutoffs cutoffs)
        {
            // Same floor of at least one match as the corpus path, which keeps total above zero.
            if (valueMatches.Count < Math.Max(1, rules.MinMatches)) return null;

            var percentileRules = rules.UserPercentile;
            var g = cells.Where(c => string.Equals(c.Game, game, StringComparison.OrdinalIgnoreCase)).ToList();
            // Where a metric and band id repeat, the first cell wins. This key compares band ids
            // with the default ordinal comparer, unlike the case-insensitive band dictionary
            // below.
            var population = g.Where(c => c.CohortLevel == LevelPopulation)
                .GroupBy(c => (c.MetricId, c.CohortBandId))
                .ToDictionary(gr => gr.Key, gr => gr.First());

            // The all-modes score line must exist and have enough players to fill every band at
            // the per-band minimum; e.g. 4 bands × 50 requires at least 200 players.
            if (!population.TryGetValue((ScoreMetricId, AllModes), out var scoreCell)
                || scoreCell.NPlayers < percentileRules.Bands * percentileRules.MinUsersPerBand)
                return null;

            // The population's own lines score the user's features; the unclipped weighted sum
            // is the score.
            var score = UserScore(weights, window, (m, mode) =>
                population.TryGetValue((m, mode), out var c) ? c : null, cutoffs);
            if (score is null) return null;

            // Boundaries are strict: a score exactly at P50 falls in band 2, not band 3.
            var band = Band(score.Value, scoreCell);
            var bands = g.Where(c => c.CohortLevel == LevelBand && c.MetricId == metricId)
                .GroupBy(c => c.CohortBandId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(gr => gr.Key, gr => gr.First(), StringComparer.OrdinalIgnoreCase);

            var mix = ModeMix(valueMatches);
            var total = mix.Sum(x => x.Matches);
            var value = 0.0;
            var n = 0;
            foreach (var (modeId, matches) in mix)
            {
                // A single mode whose band cell is missing or below either floor rejects the whole
                // reference, so a mix is never partly reweighted.
                if (!bands.TryGetValue(BandCellId(band, modeId), out var cell)
                    || cell.NPlayers < percentileRules.MinUsersPerBand
                    || cell.N < percentileRules.MinMatchesPerBandCell)
                    return null;

                value += cell.P50 * matches / total;
                n += cell.N;
            }

            return new PeerReference(SourceUserPercentile, game, value, n, $"user_percentile:{game}");
        }
    }

/// <summary>The reference value a player is compared against, and where it came from.</summary>
/// <param name="Source"><c>corpus_model</c> or <c>user_percentile</c>.</param>
/// <param name="Game">The game the reference belongs to.</param>
/// <param name="Value">The level's P50 in the metric's own unit.</param>
/// <param name="N">The comparison group's denominator: matches backing the cells.</param>
/// <param name="ModelVersion">The model or band set that produced the reference.</param>
public sealed record PeerReference(
        string Source,
        string Game,
        double Value,
        int N,
        string ModelVersion);
    
    /// <summary>
    /// The ladder's placement model — one embedded JSON document per model game.
    /// </summary>
    public sealed class PeerPlacementModel
    {
        /// <summary>
        /// Must be non-blank; Validate rejects the model otherwise.
        /// </summary>
        public string ModelVersion { get; set; } = string.Empty;
        public string Game { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public List<PeerFeature> Features { get; set; } = [];

        /// <summary>The ladder's groups.</summary>
        public List<PeerGroup> Groups { get; set; } = [];

        /// <summary>
        /// Must be finite; Validate checks it.
        /// </summary>
        public double Intercept { get; set; }

        /// <summary>The floor a cell must clear before it is used.</summary>
        public PeerCellFloor CellFloor { get; set; } = new();

        /// <summary>
        /// Cells below CellFloor stay in the list, and CellFor filters them at lookup.
        /// </summary>
        public List<PeerCell> Cells { get; set; } = [];

        /// <summary>The trained cell for a group, metric and the player's mode — <c>null</c> where
        /// the group is unmodeled for that mode.</summary>
        public PeerCell? CellFor(string groupId, string metricId, string modeId)
            => Cells.FirstOrDefault(c =>
                c.GroupId == groupId
                && c.MetricId == metricId
                && string.Equals(c.ModeId, modeId, StringComparison.OrdinalIgnoreCase)
                && c.Players >= CellFloor.MinPlayers
                && c.Matches >= CellFloor.MinMatches);
    }
    
    public sealed class PeerFeature
    {
        public string MetricId { get; set; } = string.Empty;
        public string? ModeId { get; set; }
        public string Aggregation { get; set; } = "mean";
        public double Mean { get; set; }
        /// <summary>
        /// Must be positive; Validate rejects zero, negative and NaN through the !(Sd &gt; 0) test.
        /// </summary>
        public double Sd { get; set; }
        public double Weight { get; set; }
    }
    
    public sealed class PeerGroup
    {
        public string GroupId { get; set; } = string.Empty;
        /// <summary>
        /// Orders must be distinct across groups; FromCorpusModel compares them to the placement
        /// index in the same z units.
        /// </summary>
        public int Order { get; set; }
    }
    
    public sealed class PeerCellFloor
    {
        public int MinPlayers { get; set; }
        public int MinMatches { get; set; }
    }
    
    public sealed class PeerCell
    {
        public string GroupId { get; set; } = string.Empty;
        public string MetricId { get; set; } = string.Empty;
        public string ModeId { get; set; } = string.Empty;
        public double P25 { get; set; }
        public double P50 { get; set; }
        public double P75 { get; set; }
        public int Players { get; set; }
        public int Matches { get; set; }
        public bool Smoothed { get; set; }
    }
    
    public static class PeerPlacementModels
    {
        public const string ResourcePrefix = "VelveNo.Core.PeerPlacement.";

        /// <summary>
        /// Comments and trailing commas are accepted, and property names match regardless of case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNameCaseInsensitive = true,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        /// <summary>
        /// Loaded once on first use. A load failure is cached by Lazy and rethrown on each later
        /// access.
        /// </summary>
        private static readonly Lazy<IReadOnlyDictionary<string, PeerPlacementModel>> EmbeddedModels =
            new(LoadEmbedded);

        /// <summary>The shipped models, keyed by game.</summary>
        public static IReadOnlyDictionary<string, PeerPlacementModel> Embedded => EmbeddedModels.Value;

        /// <summary>Every embedded peer placement model, keyed by game.</summary>
        public static IReadOnlyDictionary<string, PeerPlacementModel> LoadEmbedded()
        {
            var assembly = typeof(PeerPlacementModels).Assembly;
            var models = new Dictionary<string, PeerPlacementModel>(StringComparer.OrdinalIgnoreCase);
            foreach (var name in assembly.GetManifestResourceNames()
                         .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal)
                                     && n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            {
                // Any resource that cannot be opened or parsed aborts the whole load, so no model
                // ships when the bundle is partly broken.
                using var stream = assembly.GetManifestResourceStream(name)
                    ?? throw new CoachingConfigException($"Embedded peer placement model '{name}' could not be opened.");
                using var reader = new StreamReader(stream);
                var model = Parse(reader.ReadToEnd(), name);
                // Game keys compare case-insensitively, so two models whose game names differ only
                // by case count as duplicates.
                if (!models.TryAdd(model.Game, model))
                    throw new CoachingConfigException($"Two peer placement models for '{model.Game}'.");
            }

            return models;
        }

        /// <summary>
        /// Parses a model document. Throws <see cref="CoachingConfigException"/> on any defect —
        /// a corrupt bundle must not present a card it cannot justify.
        /// </summary>
        public static PeerPlacementModel Parse(string json, string sourceName)
        {
            PeerPlacementModel? model;
            try
            {
                model = JsonSerializer.Deserialize<PeerPlacementModel>(json, JsonOptions);
            }
            catch (JsonException ex)
            {
                // The message is wrapped so that every load defect surfaces as a
                // CoachingConfigException.
                throw new CoachingConfigException($"Peer placement model '{sourceName}' is not valid JSON: {ex.Message}");
            }

            // A literal JSON null deserializes without error and is rejected here.
            if (model is null)
                throw new CoachingConfigException($"Peer placement model '{sourceName}' deserialized to null.");

            // Every issue is collected and reported together instead of stopping at the first one.
            var issues = Validate(model);
            if (issues.Count > 0)
                throw new CoachingConfigException(
                    $"Peer placement model '{sourceName}' is invalid: {string.Join("; ", issues)}");

            return model;
        }

        /// <summary>Structural checks — every required element present, and every cell on a
        /// declared group, or the model does not load.</summary>
        public static IReadOnlyList<string> Validate(PeerPlacementModel model)
        {
            var issues = new List<string>();

            if (string.IsNullOrWhiteSpace(model.ModelVersion)) issues.Add("modelVersion is empty");
            if (string.IsNullOrWhiteSpace(model.Game)) issues.Add("game is empty");
            if (model.Features.Count == 0) issues.Add("no features");
            foreach (var f in model.Features)
            {
                if (string.IsNullOrWhiteSpace(f.MetricId)) issues.Add("a feature has no metricId");

                // A zero sd would make the feature's index term a division by zero; fail closed
                // at load instead.
                if (!(f.Sd > 0)) issues.Add($"feature {f.MetricId} has no spread (sd)");

                if (!double.IsFinite(f.Weight) || !double.IsFinite(f.Mean))
                    issues.Add($"feature {f.MetricId} has a non-finite weight or mean");
            }

            var groups = new HashSet<string>(StringComparer.Ordinal);
            foreach (var g in model.Groups)
            {
                if (!groups.Add(g.GroupId)) issues.Add($"duplicate group '{g.GroupId}'");
            }

            // Repeated orders would let two groups sit at the same distance from the index, and
            // the tie-break by order could not separate them.
            if (model.Groups.Select(g => g.Order).Distinct().Count() != model.Groups.Count)
                issues.Add("group orders repeat");

            foreach (var c in model.Cells)
            {
                // A cell on an undeclared group could never be chosen, because selection only
                // walks the declared groups.
                if (!groups.Contains(c.GroupId)) issues.Add($"cell for unknown group '{c.GroupId}'");
                if (string.IsNullOrWhiteSpace(c.ModeId)) issues.Add($"cell {c.GroupId}/{c.MetricId} has no mode");
                if (!double.IsFinite(c.P50)) issues.Add($"cell {c.GroupId}/{c.MetricId}/{c.ModeId} has a non-finite P50");
            }

            if (!double.IsFinite(model.Intercept)) issues.Add("intercept is not finite");

            return issues;
        }
    }
