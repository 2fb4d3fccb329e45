using VelveNo.Models.Generated;
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Domain – the narrow view of a Match row + its analysed metrics that
/// coaching aggregation needs, stripped of EF so it tests offline. Built from a Match +
/// its MatchMetric rows at the read/API boundary (<see cref="FromEntity"/>).
/// </summary>
public sealed record MatchLite(
    Guid MatchGuid,
    string Game,
    DateTime StartTimeUtc,
    int? DurationMs,
    string? LobbyType,
    string? MapName,
    string? ModeId,
    string? MatchResult,
    int? StartingSr,
    int? EndingSr,
    bool IsAnalyzed,
    bool IsSynthetic,
    IReadOnlyDictionary<string, double> Metrics)
{
    /// <summary>Convenience for callers/tests that have no analysed metrics.</summary>
    public static readonly IReadOnlyDictionary<string, double> NoMetrics =
        new Dictionary<string, double>();

    /// <summary>The metric → computedAtUtc map; null when there are no metric rows.</summary>
    public IReadOnlyDictionary<string, DateTime>? MetricComputedAtUtc { get; init; }

    /// <summary>Provenance for cutoff filtering: the row's PipelineVersion; null outside analysed rows (tests).</summary>
    public string? PipelineVersion { get; init; }

    /// <summary>The metric → recorded PipelineVersion map; null outside analysed rows.</summary>
    public IReadOnlyDictionary<string, string>? MetricPipelineVersions { get; init; }

    /// <summary>The per-metric sample count N (denominator behind each value)
    /// for the sample-weighted mean across matches; null → unit weight (a match-level value).</summary>
    public IReadOnlyDictionary<string, int?>? MetricSampleCounts { get; init; }

    /// <summary>The metric ids flagged as degraded so sample-weighted consumers
    /// can exclude a degraded day from a range mean; null outside analysed rows.</summary>
    public IReadOnlySet<string>? TaintedMetricIds { get; init; }

    /// <summary>The analysed match's per-objective opportunity counts (n) in the
    /// metric-id key space, for the n/opportunities goal denominator; null outside analysed
    /// rows (or when the summary carries no detection counts).</summary>
    public IReadOnlyDictionary<string, int?>? GoalOpportunities { get; init; }

    /// <summary>The descriptive score reason that decides which matches count
    /// toward aggregates; null until MatchAnalysis completes.</summary>
    public string? MatchEndReason { get; init; }

    /// <summary>True when the match is a private (custom) lobby.</summary>
    public bool IsPrivate => LobbyType == "private";

    /// <summary>The normalised custom-lobby class (AnalysisPrivateMatchClass vocabulary);
    /// null on non-custom matches.</summary>
    public string? PrivateMatchClass { get; init; }

    /// <summary>The wager's player count.</summary>
    public int? WagerPlayers { get; init; }

    /// <summary>Practice/Skirmish (free-for-all, NOT ranked);
    /// presentation-only, never binds into a stake.</summary>
    public bool IsPracticePrivate => PrivateMatchClasses.IsPractice(LobbyType, PrivateMatchClass);

    /// <summary>Competitive: ranked + competitive-class
    /// private; the honest SR-progress set.</summary>
    public bool IsCompetitive => PrivateMatchClasses.IsCompetitiveLobby(LobbyType, PrivateMatchClass);

    /// <summary>True when the match's mode variant is hardcore.</summary>
    public bool IsHardcore { get; init; }

    /// <summary>The final score reason (out-of-game vote) decides
    /// aggregate membership.</summary>
    public bool IsComplete => MatchEndReasons.IsComplete(MatchEndReason);

    /// <summary>Whether the match feeds aggregates (ranks, trends, cards, SR);
    /// decided in one place by CombinedNumbers, never by an inline test.</summary>
    public bool CountsTowardAggregates =>
        CombinedNumbers.Counts(LobbyType, PrivateMatchClass, IsHardcore, MatchEndReason);

    /// <summary>
    /// A metric's sample weight — its N (denominator behind the value); unit when absent.
    /// </summary>
    public double SampleWeight(string metricId) => Pooling.WeightOf(this.SampleCount(metricId));

    /// <summary>
    /// A metric's value weighted in ONE place: the value, its sample weight and
    /// the match's goal opportunities, combined by <see cref="CountRatios"/>.
    /// </summary>
    public WeightedValue Weighted(string metricId) =>
        CountRatios.Weighted(metricId, Metrics[metricId], this.SampleWeight(metricId), GoalOpportunities);

    /// <summary>
    /// The raw sample count N (null = unknown: a plain metric, or a row
    /// from before N recording) for goal progress (momentum-window(N)), distinct
    /// from <see cref="SampleWeight"/>'s weight-floor.
    /// </summary>
    public int? SampleCount(string metricId) =>
        MetricSampleCounts is not null && MetricSampleCounts.TryGetValue(metricId, out var n) ? n : null;

    /// <summary>Throwaway mock-cohort (ML) rows; excluded from goal aggregates.</summary>
    public bool IsMockCohort => Synthetic.IsMockCohort(PipelineVersion);

    /// <summary>
    /// A metric's value iff it has a LIVE value AND, when cutoffs are given, the cutoffs
    /// admit its computedAtUtc.
    /// </summary>
    public bool TryGetMetric(string metricId, MetricCutoffs? cutoffs, out double value)
    {
        // A metric with no live value fails even when no cutoffs are given; value is then left at
        // its default.
        if (!Metrics.TryGetValue(metricId, out value)) return false;
        // Without cutoffs every present metric is admitted, so tests and unfiltered callers see
        // the raw map.
        if (cutoffs is null) return true;
        // A missing timestamp is passed on as null, and Admits alone decides whether an undated
        // metric counts.
        DateTime? computedAt = MetricComputedAtUtc is not null
            && MetricComputedAtUtc.TryGetValue(metricId, out var t) ? t : null;
        return cutoffs.Admits(metricId, computedAt);
    }

    /// <summary>A metric's live, cutoff-admitted value is present.</summary>
    public bool HasMetric(string metricId, MetricCutoffs? cutoffs) =>
        TryGetMetric(metricId, cutoffs, out _);

    /// <summary>Domain: only ranked play moves and reports your openskill rating.</summary>
    public bool IsRanked => LobbyType == CoachingLobby.RankedPlay;

    /// <summary>SR change across the match (ending − starting), null when unknown.</summary>
    public int? SrDelta => StartingSr is null || EndingSr is null ? null : EndingSr.Value - StartingSr.Value;

    /// <summary>Win/loss from MatchResult (see <see cref="CoachingLobby.IsWinResult"/>); null when unknown.</summary>
    public bool? IsWin => MatchResult is null ? null : CoachingLobby.IsWinResult(MatchResult);

    /// <summary>End instant = start + duration.</summary>
    public DateTime EndTimeUtc => DurationMs is null
        ? StartTimeUtc
        : StartTimeUtc.AddMilliseconds(DurationMs.Value);

    /// <summary>
    /// Build from a Match row + its metric rows. Only a Succeeded MatchAnalysis marks the
    /// match as analysed. Metric rows and analysis may be supplied separately (e.g.,
    /// pre-shaped by the API query) or taken from the row's navigation properties.
    /// </summary>
    public static MatchLite FromEntity(
        Match match,
        IEnumerable<MatchMetric>? metrics = null,
        MatchAnalysis? analysis = null)
    {
        // Throw before the navigation properties are read so a null row fails here, not inside the
        // fallbacks.
        ArgumentNullException.ThrowIfNull(match);
        // Explicitly supplied analysis and metrics win over the row's navigation properties; only
        // a null argument falls back.
        analysis ??= match.MatchAnalysis;
        // An unloaded metrics navigation becomes an empty sequence, so the loop below yields
        // NoMetrics instead of throwing.
        metrics ??= match.MatchMetrics ?? Enumerable.Empty<MatchMetric>();

        // All four maps use ordinal keys so metric ids match exactly, with no culture or case
        // folding.
        var metricDict = new Dictionary<string, double>(StringComparer.Ordinal);
        var computedAt = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        var pipelines = new Dictionary<string, string>(StringComparer.Ordinal);
        var sampleCounts = new Dictionary<string, int?>(StringComparer.Ordinal);
        // A duplicate MetricId overwrites the earlier row in every map, so the last row seen wins
        // consistently across value, time, pipeline and N.
        foreach (var m in metrics)
        {
            // Value, timestamp, pipeline and N are written under the same key together, keeping
            // the four maps aligned per metric.
            metricDict[m.MetricId] = m.Value;
            // SQLite returns DateTimeKind.Unspecified — the column is UTC by contract.
            computedAt[m.MetricId] = DateTime.SpecifyKind(m.ComputedAtUtc, DateTimeKind.Utc);
            // Unlike MetricComputedAtUtc, these two maps stay empty rather than null when there
            // are no metric rows.
            pipelines[m.MetricId] = m.PipelineVersion;
            sampleCounts[m.MetricId] = m.N;   // null on pre-guard rows
        }

        // only a Succeeded analysis counts
        var isAnalyzed = analysis?.Status == "Succeeded";

        // The summary's per-objective opportunity counts; null when the match
        // has no analysis summary.
        var opportunities = match.MatchAnalysisSummary is { } s
            ? GoalEvaluator.Opportunities(s.Deaths, s.Kills, s.EngagementCount)
            : null;

        // LobbyType is normalised to a known id or null, so IsPrivate, IsRanked and InScope
        // compare against a closed vocabulary.
        return new MatchLite(
            match.MatchGuid, match.Game,
            DateTime.SpecifyKind(match.StartTime, DateTimeKind.Utc),
            match.DurationMs, CoachingLobby.Normalize(match.LobbyType),
            match.MapName, match.ModeId, match.MatchResult,
            match.StartingSr, match.EndingSr,
            isAnalyzed,
            Synthetic.IsSynthetic(analysis?.PipelineVersion, provider: null),
            metricDict.Count == 0 ? NoMetrics : metricDict)
        { MetricComputedAtUtc = computedAt.Count == 0 ? null : computedAt,
          PipelineVersion = analysis?.PipelineVersion,
          MetricPipelineVersions = pipelines,
          MetricSampleCounts = sampleCounts,
          TaintedMetricIds = DegradedMetrics.TaintedMetricIds(DegradedMetrics.FromColumn(match.MatchAnalysisSummary?.DegradedMetricsJson)),
          MatchEndReason = match.MatchAnalysisSummary?.MatchEndReason,
          IsHardcore = match.ModeVariant == "hardcore",
          PrivateMatchClass = match.PrivateMatchClass,
          WagerPlayers = PrivateMatchClasses.WagerPlayersOf(match.LobbyType, match.PrivateMatchClass,
              match.MatchAnalysisSummary?.WagerPlayers),
          GoalOpportunities = opportunities };
    }
}
