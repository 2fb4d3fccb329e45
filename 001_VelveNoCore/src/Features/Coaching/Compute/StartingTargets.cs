using VelveNo.Models;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One cell's machine-derived starting target. Never a folk-lore ratio — the source is the
/// cell's own gap-window home average, a pooled-peer target, or the playbook's
/// default goal, and <see cref="Source"/> names which (the Why block renders it).
/// </summary>
public sealed record StartingTarget(double Value, string Comparator, string Source, int Matches);

/// <summary>
/// Starting target per built-in metric: a cell's own gap-window average on the metric's
/// aggregation basis, replaced by a pooled-peer target when the rules select peers and one
/// exists, else none. When the metric has a default goal, the chosen value wins only when it
/// beats that goal; otherwise the default goal (the player's own declared bar) stands.
/// </summary>
public static class StartingTargets
{
    public const string SourceAverage = "average";
    public const string SourcePeer = "peer";
    public const string SourcePlaybook = "playbook";

    /// <summary>
    /// The playbook source is left out of this list, since it is a fallback and not a selectable
    /// setting.
    /// </summary>
    public static readonly IReadOnlyList<string> Sources = [SourceAverage, SourcePeer];

    /// <summary>
    /// Null when the metric has no direction (the structure-fixed configurable slots),
    /// or when no source settles and no default goal exists. Eligibility is the
    /// metric's own floor rule (sample count + opportunities). <paramref name="peerTarget"/>
    /// is the already-gathered fleet value for this (map, mode) on this metric.
    /// </summary>
    public static StartingTarget? For(MetricDefinition metric, IEnumerable<MatchLite> newestFirst,
        CoachingRules rules, double? peerTarget = null)
    {
        ArgumentNullException.ThrowIfNull(metric);
        ArgumentNullException.ThrowIfNull(newestFirst);
        ArgumentNullException.ThrowIfNull(rules);

        var comparator = metric.Direction switch
        {
            "higher" => ">=",
            "lower" => "<=",
            _ => null,
        };
        if (comparator is null)
            return null; // custom_* structure-fixed slots carry no direction — nothing to compare against

        // Only the newest qualifying matches count; at least one match is always taken, even when
        // the gap window is set to zero or less.
        var window = newestFirst
            .Where(m => m.Metrics.ContainsKey(metric.MetricId)
                        && m.SampleWeight(metric.MetricId) > 0
                        && GoalEvaluator.FloorReason(metric, m.SampleCount(metric.MetricId),
                            m.GoalOpportunities) is null)
            .Take(Math.Max(1, rules.GapWindowMatches))
            .ToList();

        StartingTarget? candidate = null;
        // Below the minimum match count, no average is produced, but a peer target or the default
        // goal can still apply.
        if (window.Count >= Math.Max(1, rules.StartingTargetMinMatches))
        {
            // Pooling.Aggregate consumes samples oldest-first; `window` is newest-first, so reverse.
            var samples = window.Reverse<MatchLite>().Select(m => m.Weighted(metric.MetricId)).ToList();
            candidate = new StartingTarget(Pooling.Aggregate(metric.Aggregation, samples),
                comparator, SourceAverage, window.Count);
        }

        // A peer value replaces the average even when the home window is too small to settle one.
        // Its match count still reports the home window size.
        if (string.Equals(rules.StartingTargetSource, SourcePeer, StringComparison.Ordinal)
            && peerTarget is { } peer
            && double.IsFinite(peer))
            candidate = new StartingTarget(peer, comparator, SourcePeer, window.Count);

        // An average or peer that doesn't beat the player's own declared bar must not smother
        // it: read the declared bar as the starting target instead.
        if (metric.DefaultGoal is { } playbookGoal
            && (candidate is null || !Beats(metric.Direction, candidate.Value, playbookGoal.Target)))
            return new StartingTarget(playbookGoal.Target, playbookGoal.Comparator, SourcePlaybook, window.Count);

        return candidate;
    }

    /// <summary>
    /// Strict improvement over the declared target under the metric's own comparator
    /// direction (so an unparseable direction never beats anything — fail closed to the
    /// playbook bar rather than guess a sense of improvement).
    /// </summary>
    private static bool Beats(string direction, double value, double target)
        => direction switch
        {
            "higher" => value > target,
            "lower" => value < target,
            _ => false,
        };
}
