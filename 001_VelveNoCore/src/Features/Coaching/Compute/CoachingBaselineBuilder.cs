/*
 * Builds a reference baseline for the current match from earlier matches. History is filtered to
 * prior matches in the same baseline group that count toward aggregates and whose map has no
 * ungraded note for the title. The newest window of these is kept. Each grade-input metric is then
 * summarized by a weighted median and deviation, and finite grade scores are listed oldest first.
 */
using VelveNo.Core.Features.Analysis.Services;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Builds the reference baseline from match history: the most recent matches of
/// the same baseline group, before the current match, that count toward aggregates.
/// Metric admission (key present, value finite, weight &gt; 0) is applied here.
/// </summary>
public static class CoachingBaselineBuilder
{
    public static CoachingBaseline? Build(
        CoachingConfig config, string title, string? modeId,
        Guid currentMatchGuid, DateTime currentMatchStartUtc,
        IEnumerable<CoachingBaselineMatch> history,
        int? wagerPlayers = null)
    {
        ArgumentNullException.ThrowIfNull(config);
        ArgumentNullException.ThrowIfNull(history);

        // A null group means the current mode has no baseline, so Build returns null instead of
        // comparing against unrelated matches.
        string? group = config.BaselineGroupOf(modeId, wagerPlayers);
        if (group is null)
            return null;

        // Clamped so a zero or negative GapWindowMatches still keeps the single newest match; a
        // window of 0 becomes 1.
        int window = Math.Max(1, config.Rules.GapWindowMatches);
        // When two matches share a start time, MatchGuid descending breaks the tie, so the same
        // history always yields the same window.
        List<CoachingBaselineMatch> baseline = history
            .Where(m => m.MatchGuid != currentMatchGuid
                && m.StartTimeUtc < currentMatchStartUtc
                && string.Equals(config.BaselineGroupOf(m.ModeId, m.WagerPlayers), group, StringComparison.Ordinal)
                && CountsTowardAggregates(m)
                && UngradedMaps.Note(title, m.MapName) is null)
            .OrderByDescending(m => m.StartTimeUtc)
            .ThenByDescending(m => m.MatchGuid)
            .Take(window)
            .ToList();

        if (baseline.Count == 0)
            return null;

        SortedDictionary<string, CoachingBaselineMetric> metrics =
            new(StringComparer.Ordinal);
        foreach (MetricDefinition def in config.Metrics.Where(m => m.GradeInput))
        {
            // A match that lacks the metric, has a non-finite value or has a non-positive weight
            // is dropped for this metric only; it still counts toward the baseline's N.
            List<WeightedValue> admitted = [.. baseline
                .Where(m => m.Metrics.TryGetValue(def.MetricId, out double v) && double.IsFinite(v))
                .Select(m => new WeightedValue(m.Metrics[def.MetricId], WeightOf(m, def.MetricId)))
                .Where(v => v.Weight > 0)];
            // Metrics with no admitted values are left out of the dictionary rather than stored
            // with N of zero.
            if (admitted.Count == 0)
                continue;
            // Weighted median, and the weighted median of absolute deviations from it.
            double median = Pooling.Median(admitted);
            // The with expression keeps each value's weight, so the deviations are weighted
            // exactly like the values.
            double mad = Pooling.Median([.. admitted
                .Select(v => v with { Value = Math.Abs(v.Value - median) })]);
            metrics[def.MetricId] = new CoachingBaselineMetric
            {
                Median = median,
                Mad = mad,
                N = admitted.Count
            };
        }

        // Finite grade scores of the baseline matches, oldest -> newest.
        List<double> gradeScores = [.. baseline
            .Where(m => m.GradeScore is not null && double.IsFinite(m.GradeScore.Value))
            .OrderBy(m => m.StartTimeUtc)
            .ThenBy(m => m.MatchGuid)
            .Select(m => m.GradeScore!.Value)];

        return new CoachingBaseline
        {
            Title = title,
            ModeGroup = group,
            N = baseline.Count,
            Metrics = metrics,
            GradeScores = gradeScores
        };
    }

    public static bool CountsTowardAggregates(CoachingBaselineMatch match)
        => CombinedNumbers.Counts(match.LobbyType, match.PrivateMatchClass, match.IsHardcore, match.MatchEndReason);

    /// <summary>
    /// A missing sample-count map or a missing key passes null to Pooling.WeightOf.
    /// </summary>
    private static double WeightOf(CoachingBaselineMatch match, string metricId)
        => Pooling.WeightOf(match.MetricSampleCounts is not null
            && match.MetricSampleCounts.TryGetValue(metricId, out int? sampleCount)
                ? sampleCount
                : null);
}
