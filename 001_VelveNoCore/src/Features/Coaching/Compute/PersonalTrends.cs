/*
 * Builds a personal trend for one metric from a player's recent matches. It takes the newest
 * in-scope, goal-counting matches up to a window, keeps those with a finite, usable measurement,
 * and picks an anchor match. It then narrows to matches sharing the anchor's game, lobby, mode
 * group and pipeline version, splits them by time into an earlier and a later half, and compares
 * their aggregates. Each failed check returns the partly filled record early with a Reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelveNo.Core.Features.Coaching.Compute;

public sealed record PersonalTrend
{
    /// <summary>
    /// Stays "unavailable" unless the calculation sets it to "available" or "insufficient_matches".
    /// </summary>
    public string State { get; init; } = "unavailable";
    public string Reason { get; init; }
    public string MetricId { get; init; } = "";
    public string Unit { get; init; } = "";
    public string DeltaUnit { get; init; } = "";
    public string Direction { get; init; } = "";
    public string Aggregation { get; init; } = "";
    public int WindowLimit { get; init; }
    public int WindowMatchCount { get; init; }
    public int SampleMatches { get; init; }
    public int MinimumMatches { get; init; }
    public Guid? AnchorMatchId { get; init; }
    public string? MeasurementVersion { get; init; }
    public DateTime? DefinitionSinceUtc { get; init; }
    public string LobbyScope { get; init; } = "";
    public string? ModeGroup { get; init; }
    public PersonalTrendPeriod? Reference { get; init; }
    public PersonalTrendPeriod? Current { get; init; }
    public double? Delta { get; init; }
    public string? Change { get; init; }
    public bool IsEarlyRead { get; init; }
}

public static class PersonalTrendCalculator
{
    public static PersonalTrend Compute(
        IReadOnlyList<MatchLite> matches,
        MetricDefinition metric,
        CoachingConfig config,
        string lobbyScope,
        MetricCutoffs? cutoffs = null,
        Guid? requiredAnchor = null)
    {
        // With no cutoffs supplied, they are derived from this metric alone.
        cutoffs ??= MetricCutoffs.From([metric]);
        // The window is at least 1 even if configured as zero or negative. Sorting newest first,
        // with ties broken by match id, makes the Take deterministic.
        var window = Math.Max(1, config.Rules.GapWindowMatches);
        var windowed = matches
            .Where(m => CoachingLobby.InScope(m, lobbyScope) && GoalEvaluator.CountsForGoals(m, config))
            .OrderByDescending(m => m.StartTimeUtc).ThenByDescending(m => m.MatchGuid)
            .Take(window)
            .ToList();
        // The required sample is the largest of 3 and the two configured minimums, so config
        // values 5 and 8 give 8.
        var minimum = Math.Max(3, Math.Max(config.Rules.MinAnalyzedForBaseline, metric.MinMatchesForBaseline));
        var result = new PersonalTrend
        {
            MetricId = metric.MetricId,
            Unit = metric.Unit,
            DeltaUnit = metric.Unit == "%" ? "percentage_points" : metric.Unit == "ratio" ? "ratio_points" : metric.Unit,
            Direction = metric.Direction,
            Aggregation = metric.Aggregation == "median" ? "median_of_match_values" : "mean_of_match_values",
            MinimumMatches = minimum,
            WindowLimit = window,
            WindowMatchCount = windowed.Count,
            DefinitionSinceUtc = cutoffs.CutoffFor(metric.MetricId),
            LobbyScope = lobbyScope
        };

        // Rejects metric definitions the trend logic cannot interpret. The metadata filled in
        // above is still returned.
        if (!metric.IsCoachingVisible || metric.Status is not ("live" or "rolling_out") ||
            metric.Scope is not ("match" or "engagement") ||
            metric.Aggregation is not ("median" or "mean" or "ratio") ||
            metric.Direction is not ("higher" or "lower"))
            return result with { Reason = "unsupported_metric" };

        // Keeps the newest-first window order. A null sample count passes but an explicit zero
        // excludes the match. When a definition cutoff exists, the match must also record a
        // computed-at entry for this metric.
        var eligible = windowed
            .Where(m => m.IsAnalyzed &&
                        !m.IsSynthetic &&
                        !m.IsMockCohort &&
                        m.TaintedMetricIds?.Contains(metric.MetricId) != true &&
                        m.TryGetMetric(metric.MetricId, cutoffs, out var v) &&
                        double.IsFinite(v) &&
                        m.MetricSampleCounts?.GetValueOrDefault(metric.MetricId) is null or > 0 &&
                        (result.DefinitionSinceUtc is null ||
                         m.MetricComputedAtUtc?.ContainsKey(metric.MetricId) == true))
            .ToList();

        // Without a required anchor the newest eligible match is used. A required anchor that is
        // not eligible yields no_comparable_measurements.
        var anchor = requiredAnchor is null
            ? eligible.FirstOrDefault()
            : eligible.FirstOrDefault(m => m.MatchGuid == requiredAnchor.Value);
        if (anchor is null)
            return result with { Reason = "no_comparable_measurements" };
        var version = anchor.MetricPipelineVersions?.GetValueOrDefault(metric.MetricId);
        // LobbyScope is replaced by the anchor's own lobby type from here on.
        result = result with { AnchorMatchId = anchor.MatchGuid, MeasurementVersion = version, LobbyScope = anchor.LobbyType ?? "" };
        if (string.IsNullOrWhiteSpace(version))
            return result with { Reason = "unknown_measurement_version" };
        var modeGroup = config.ModeGroupOf(anchor.ModeId);
        result = result with { ModeGroup = modeGroup };
        if (modeGroup is null || anchor.LobbyType is null)
            return result with { Reason = "unknown_context" };

        // Version equality is ordinal and exact. With a required anchor only it and earlier
        // matches count. Without one the anchor is already the newest, so the time clause admits
        // every match. The result is ordered oldest first for the split.
        var comparable = eligible
            .Where(m => m.Game == anchor.Game &&
                        m.LobbyType == anchor.LobbyType &&
                        config.ModeGroupOf(m.ModeId) == modeGroup &&
                        string.Equals(m.MetricPipelineVersions?.GetValueOrDefault(metric.MetricId), version, StringComparison.Ordinal) &&
                        (m.MatchGuid == anchor.MatchGuid || m.StartTimeUtc < anchor.StartTimeUtc || requiredAnchor is null))
            .OrderBy(m => m.StartTimeUtc).ThenBy(m => m.MatchGuid)
            .ToList();
        result = result with { SampleMatches = comparable.Count };
        if (comparable.Count < minimum)
            return result with { State = "insufficient_matches", Reason = "insufficient_compatible_matches" };

        // Integer division puts any odd match in the later half: 7 matches give 3 reference and 4
        // current.
        var half = comparable.Count / 2;
        // Groups are never empty here because at least 3 matches remain, so group[0] and group[^1]
        // are valid.
        PersonalTrendPeriod Period(IReadOnlyList<MatchLite> group) => new(
            Pooling.Aggregate(metric.Aggregation, group.Select(m => m.Weighted(metric.MetricId)).ToList()),
            group.Count, group[0].StartTimeUtc, group[^1].StartTimeUtc);
        var firstHalf = Period(comparable.Take(half).ToList());
        var secondHalf = Period(comparable.Skip(half).ToList());
        var delta = secondHalf.Value - firstHalf.Value;
        // Guards against aggregates or a difference that overflow or come out NaN.
        if (!double.IsFinite(firstHalf.Value) || !double.IsFinite(secondHalf.Value) || !double.IsFinite(delta))
            return result with { Reason = "invalid_numeric_range" };
        return result with
        {
            State = "available",
            Reference = firstHalf,
            Current = secondHalf,
            Delta = delta,
            Change = delta > 0 ? "increase" : delta < 0 ? "decrease" : "unchanged",
            IsEarlyRead = firstHalf.SampleMatches < minimum || secondHalf.SampleMatches < minimum
        };
    }
}
