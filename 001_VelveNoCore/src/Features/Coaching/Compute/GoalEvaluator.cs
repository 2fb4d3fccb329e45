namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// The goal rules every goal reader shares: which matches a goal is judged on, the per-objective
/// opportunity counts behind an n/opportunities metric, and the sample floor a match must meet
/// before its value is read against a goal.
/// </summary>
public static class GoalEvaluator
{
    /// <summary>The reason a match's value sits below its metric's <c>GoalMinSamples</c>.</summary>
    public const string FloorMinSamples = "min_samples";

    /// <summary>The reason a match's samples cover too little of the opportunities its metric counts.</summary>
    public const string FloorMinCoverage = "min_coverage";

    /// <summary>
    /// A match is judged against goals when it counts toward aggregates (not practice, not
    /// hardcore, completed), is not a mock-cohort row, and belongs to a game the config covers
    /// (its AppliesToGames, else its Game; a config naming no game covers every match).
    /// </summary>
    public static bool CountsForGoals(MatchLite match, CoachingConfig config)
    {
        ArgumentNullException.ThrowIfNull(match);
        ArgumentNullException.ThrowIfNull(config);

        if (!match.CountsTowardAggregates || match.IsMockCohort) return false;

        var games = config.AppliesToGames.Count > 0
            ? config.AppliesToGames
            : string.IsNullOrWhiteSpace(config.Game) ? [] : [config.Game];
        return games.Count == 0 || games.Contains(match.Game, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The match's opportunity counts keyed as <see cref="MetricDefinition.CoverageOpportunities"/>
    /// ("deaths", "kills", "fights" = engagements); null when the summary carries none of them.
    /// </summary>
    public static IReadOnlyDictionary<string, int?>? Opportunities(int? deaths, int? kills, int? engagements) =>
        deaths is null && kills is null && engagements is null
            ? null
            : new Dictionary<string, int?>(StringComparer.Ordinal)
            {
                ["deaths"] = deaths,
                ["kills"] = kills,
                ["fights"] = engagements,
            };

    /// <summary>
    /// Why a match's value of <paramref name="metric"/> is below the goal floor, or null when the
    /// floor is met. An unknown sample count (rows from before N was recorded) and an unknown or
    /// zero opportunity count leave the matching check unapplied.
    /// </summary>
    public static string? FloorReason(MetricDefinition metric, int? samples, IReadOnlyDictionary<string, int?>? opportunities)
    {
        ArgumentNullException.ThrowIfNull(metric);
        if (samples is not { } n) return null;

        if (metric.GoalMinSamples is { } minSamples && n < minSamples) return FloorMinSamples;

        if (metric.GoalMinCoverage is { } minCoverage
            && metric.CoverageOf is { } of
            && opportunities is not null
            && opportunities.TryGetValue(of, out var count)
            && count is > 0
            && (double)n / count.Value < minCoverage)
        {
            return FloorMinCoverage;
        }

        return null;
    }

    /// <summary>The state of a goal on one match.</summary>
    public static class States
    {
        public const string Met = "met";
        public const string Missed = "missed";
        public const string NotEvaluated = "not_evaluated";

        public static readonly IReadOnlySet<string> All = new HashSet<string>(StringComparer.Ordinal)
        {
            Met, Missed, NotEvaluated,
        };

        /// <summary>
        /// A stored row's state. Rows written before the state column carry a blank or unknown
        /// state, and their outcome stands in for it; anything unreadable is not evaluated.
        /// </summary>
        public static string FromLegacy(string? state, string? outcome) =>
            state is not null && All.Contains(state) ? state
            : outcome is not null && All.Contains(outcome) ? outcome
            : NotEvaluated;
    }
}
