namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>The engine behind the "Biggest win-rate drag" card: per-map and per-mode win rate,
/// worst-first, with depth gates.</summary>
/// <remarks>
/// Run per lobby scope:
/// <list type="bullet">
///   <item><description>The ranked matches of the scope are tried first and labelled <c>ranked_play</c>.</description></item>
///   <item><description>If no ranked cell qualifies, the whole scope is used, labelled <c>competitive</c> for the competitive scope and <c>all</c> otherwise.</description></item>
/// </list>
/// </remarks>
public static class WorstMapMode
{
	public const int DefaultMinMatches = 5;

	/// <summary>The "why" test's threshold: a cell metric counts as off its comparable when the
	/// directional gap is <b>more than 0.10</b>, in the direction the metric is understood to be bad.</summary>
	public const double WhyRelativeThreshold = 0.1;

	/// <summary>Every "why" line carries the this-user/your-average provenance tag — the engine has
	/// no global baseline, so the "average" it compares against is always this user's own.</summary>
	public const string ProvenanceYourAverage = "your_average";

	public const string ReasonInsufficientMatches = "insufficient_matches";
	public const string ReasonNoRankedData = "no_ranked_data";

	/// <param name="matches">Every match in the window (already strict-scoped to the route's rounds).</param>
	/// <param name="metrics">The user's active metric definitions.</param>
	/// <param name="lobbyScope">The card's scope — drives which matches reach each lobby's computation.</param>
	/// <param name="minMatches">Depth gate cut-off.</param>
	/// <param name="cutoffs">The user's learned range routes. <c>null</c> falls back to registry floors.</param>
	/// <remarks>
	/// A match is ranked or not, won or not. Counting comes from <b>all</b> matches, analyzed or not.
	/// </remarks>
	public static WorstMapModeResult Compute(
		IEnumerable<MatchLite> matches, IReadOnlyList<MetricDefinition> metrics,
		string lobbyScope,
		int minMatches = DefaultMinMatches, MetricCutoffs cutoffs = null)
	{
		ArgumentNullException.ThrowIfNull(matches);
		// A null cutoff set is built from the metric definitions once here so both passes and
		// every "why" test share the same cutoffs.
		cutoffs ??= MetricCutoffs.From(metrics);
		// Depth-gate and key every match — analyzed or not. Mode/map identity is plain metadata, so a
		// match with its detail still missing still counts; only the "why" lines need analyzed numbers.
		var pool = matches.Where(m => CoachingLobby.InScope(m, lobbyScope)
									  && m.IsWin.HasValue && m.CountsTowardAggregates).ToList();

		// An empty pool in the ranked_play scope reports no ranked data; any other scope reports
		// too few matches, with minMatches echoed so the card can show the gate.
		if (pool.Count == 0)
			return new(null, null, minMatches,
				lobbyScope == "ranked_play" ? ReasonNoRankedData : ReasonInsufficientMatches);

		// Ranked matches are tried first. But a player who never plays any ranked mode must still get
		// a map card — so the fallback runs on the whole scope.
		var ranked = pool.Where(m => m.IsRanked).ToList();
		// The whole-scope label names the competitive scope only; every other scope, ranked_play
		// included, falls back under all.
		var split = lobbyScope == "competitive" ? "competitive" : "all";

		// A map is taken from the ranked pass only if some ranked map qualifies; otherwise the
		// whole-scope pass runs, so the map and mode labels can differ (one ranked_play, the other
		// competitive or all).
		var map = Worst(ranked, m => m.MapName, metrics, minMatches, "ranked_play", cutoffs)
				  ?? Worst(pool, m => m.MapName, metrics, minMatches, split, cutoffs);

		// Mode falls back on its own, independent of the map result, so a ranked mode can pair
		// with a whole-scope map.
		var mode = Worst(ranked, m => m.ModeId, metrics, minMatches, "ranked_play", cutoffs)
				   ?? Worst(pool, m => m.ModeId, metrics, minMatches, split, cutoffs);

		// The distinguished InsufficientData case: there are matches in scope but no map or mode group
		// reached the depth gate — not an empty window, just too little data.
		bool anyKeyedMatches =
			pool.Where(m => !string.IsNullOrWhiteSpace(m.MapName)).GroupBy(m => m.MapName!, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() >= minMatches)
			|| pool.Where(m => !string.IsNullOrWhiteSpace(m.ModeId)).GroupBy(m => m.ModeId!, StringComparer.OrdinalIgnoreCase).Any(g => g.Count() >= minMatches);
		// The reason stays null when some map or mode group cleared the depth gate but every
		// qualifying group won at least half its matches; such a result means nothing is a drag,
		// not too little data.
		string? reason = map == null && mode == null && !anyKeyedMatches ? ReasonInsufficientMatches : null;

		return new(map, mode, minMatches, reason);
	}

	private static WorstCell? Worst(
		IReadOnlyList<MatchLite> pool, Func<MatchLite, string?> key, IReadOnlyList<MetricDefinition> metrics,
		int minMatches, string lobbyLabel, MetricCutoffs cutoffs)
	{
		// Only a cell won less than half the time is a drag. Tie-break: more matches (trustworthier),
		// then name, so the choice is deterministic.
		var worst = pool
			.Where(m => !string.IsNullOrWhiteSpace(key(m)))
			.GroupBy(m => key(m)!, StringComparer.OrdinalIgnoreCase)
			.Where(g => g.Count() >= minMatches)
			.Select(g => new { Name = g.Key, Matches = g.ToList(), WinRate = (double)g.Count(m => m.IsWin.GetValueOrDefault()) / g.Count() })
			.Where(x => x.WinRate < 0.5)
			.OrderBy(x => x.WinRate)
			.ThenByDescending(x => x.Matches.Count)
			.ThenBy(x => x.Name, StringComparer.Ordinal)
			.FirstOrDefault();
		if (worst == null)
			return null;

		// The "why" comparison uses the same pool the cell came from, so a ranked cell is measured
		// against ranked matches only and a fallback cell against the whole scope.
		return new(worst.Name, worst.Matches.Count, worst.WinRate, lobbyLabel, WhyLines(worst.Matches, pool, metrics, cutoffs));
	}

	/// <summary>"What that co-occurs with": for each coaching-visible metric, this cell's <b>own</b>
	/// pooled average against the whole scope's pooled average — this user's own average, the only
	/// comparable the engine has — emitted when the directional gap is more than
	/// <see cref="WhyRelativeThreshold"/>, in the direction the metric is understood to be bad.</summary>
	/// <remarks>
	/// By construction it never emits empty prose: a metric that doesn't clear the threshold is simply
	/// omitted, and if nothing clears it the list is empty.
	/// </remarks>
	public static IReadOnlyList<WhyLine> WhyLines(
		IReadOnlyList<MatchLite> cell, IReadOnlyList<MatchLite> overall,
		IReadOnlyList<MetricDefinition> metrics, MetricCutoffs? cutoffs = null)
	{
		cutoffs ??= MetricCutoffs.From(metrics);
		var lines = new List<WhyLine>();
		foreach (var metric in metrics.Where(m => m.IsCoachingVisible))
		{
			var cellValues = Weighted(cell, metric.MetricId, cutoffs);
			var overallValues = Weighted(overall, metric.MetricId, cutoffs);
			// A metric with no usable value in the cell or in the comparison pool is skipped
			// rather than compared against zero.
			if (cellValues.Count == 0 || overallValues.Count == 0)
				continue;

			double cellValue = Pooling.Mean(cellValues);
			double overallValue = Pooling.Mean(overallValues);
			// A gap of exactly 0.10 is not enough; only a gap strictly greater than the threshold
			// produces a line.
			if (GapEngine.Distance(metric.Direction, cellValue, overallValue) <= WhyRelativeThreshold)
				continue;

			lines.Add(new(metric.MetricId, cellValue, overallValue, ProvenanceYourAverage));
		}
		return lines;
	}

	/// <summary>
	/// Unanalyzed matches and zero-weight values are dropped here, so a cell that counts toward win
	/// rate can still yield no "why" lines.
	/// </summary>
	private static List<WeightedValue> Weighted(IEnumerable<MatchLite> matches, string metricId, MetricCutoffs cutoffs)
		=> matches.Where(m => m.IsAnalyzed && m.HasMetric(metricId, cutoffs))
			.Select(m => m.Weighted(metricId))
			.Where(v => v.Weight > 0)
			.ToList();
}
