
namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Per-lobby personal bests: for each headline PB metric, the single best value across the
/// player's matches in that lobby, with the match that produced it (for the "View match" link).
/// Direction-aware — lower is better for time-based PBs (time-to-kill, reaction), higher for the rest.
/// Computed on the fly from the lobby's match rows; nothing is stored.
/// </summary>
public static class PersonalBests
{
    public const string PbAccuracy = "pb.accuracy";
    public const string PbTtk = "pb.ttk";
    public const string PbReaction = "pb.reaction";
    public const string PbCentering = "pb.centering";
    public const string PbKd = "pb.kd";
    public const string PbWinStreak = "pb.win_streak";
    public const string PbKillStreak = "pb.kill_streak";

    public const string KillStreakMetric = "out.kill_streak";

    /// <summary>
    /// Minimum sample floor per metric for the match to count toward a PB. A single-point value
    /// (one accuracy burst, one TTK, one reaction) is not representative of that match and would
    /// dominate the PB; this requires a meaningful sample before the metric qualifies as the
    /// best. Metrics absent from the dictionary have no floor.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, int> MinSamplesForBest = new Dictionary<string, int>(StringComparer.Ordinal)
    {
        // Reaction times.
        ["gf.reaction_ms"] = 3,
        ["gf.reaction_vision_ms"] = 3,
        ["gf.time_to_first_shot_ms"] = 3,

        // Accuracy metrics.
        ["gf.hit_rate"] = 30,
        ["gf.accuracy_pct"] = 30,

        // Time-to-kill needs a handful of engagements.
        ["gf.ttk_ms"] = 5,

        // Percentage metrics tend to break on small denominators (1 HS kill = 100%).
        ["gf.headshot_kill_rate"] = 10,
        ["gf.gunfights_won_pct"] = 10,
        ["gf.survived_pct"] = 10,
        ["gf.first_shot_pct"] = 10,

        // Crosshair placement.
        ["gf.crosshair_placement"] = 5,
        ["gf.crosshair_first_sight"] = 5,
        ["gf.crosshair_head_height"] = 60,

        // Utility ratios.
        ["util.died_holding_pct"] = 8,
        ["util.died_holding_lethal_pct"] = 8,
        ["util.died_holding_tactical_pct"] = 8,
        ["gf.outnumbered_pct"] = 8,
        ["gf.traded_pct"] = 8,
        ["gf.trade_rate"] = 8,
        // Positioning.
        ["dd.side_behind_deaths"] = 8,
        ["dd.flanked_pct"] = 8,
        ["gf.pre_aimed_pct"] = 10,
        // Objective ratios.
        ["obj.hill_time_pct"] = 4,
        ["obj.old_hill_stack_pct"] = 4,
        ["dd.sprint_deaths"] = 8,
        ["dd.reload_deaths"] = 8,
        // Per-round ratios.
        ["out.kills_per_round"] = 6,
        ["out.survival_rate"] = 6,
        ["out.obj_per_round"] = 6,
        ["obj.clutch_win_pct"] = 3,
    };

    /// <summary>The six metric-backed headline PBs: personal PB id → (source metric key, lower-is-better?). The seventh,
    /// <see cref="PbWinStreak"/>, is a derived "longest run of consecutive wins" computed separately in <see cref="Compute"/>.</summary>
    private static readonly (string PbId, string MetricId, bool LowerIsBetter)[] MetricBests =
    [
        (PbAccuracy, "gf.accuracy_pct", LowerIsBetter: false),
        (PbTtk, "gf.ttk_ms", LowerIsBetter: true),
        (PbReaction, "gf.reaction_ms", LowerIsBetter: true),
        (PbCentering, "gf.centering", LowerIsBetter: false),
        (PbKd, "out.kd", LowerIsBetter: false),
        // Biggest single-match streak of kills. Higher is better.
        (PbKillStreak, KillStreakMetric, LowerIsBetter: false),
    ];

    /// <summary>
    /// Whether the match has enough samples of <paramref name="metricId"/> to count toward a best. Metrics without a
    /// floor, and matches without a recorded sample count, always qualify.
    /// </summary>
    public static bool MeetsBestMinimum(MatchLite match, string metricId)
    {
        ArgumentNullException.ThrowIfNull(match);

        // Metrics with no entry in MinSamplesForBest have no floor and always qualify.
        if (!MinSamplesForBest.TryGetValue(metricId, out var minSamples))
            return true;

        // A floor applies only when the match reports a sample count; with no count recorded the
        // match qualifies. Example: 2 reaction samples against a floor of 3 fails, 3 passes.
        if (match.SampleCount(metricId) is int samples)
            return samples >= minSamples;

        return true;
    }

    /// <summary>The source metric key behind a metric-backed PB id, or <c>null</c> for PBs without one (e.g. win streak).</summary>
    public static string? SourceMetricOf(string pbId)
    {
        // Linear scan over six entries; an unknown PB id yields null.
        foreach (var (id, metricId, _) in MetricBests)
        {
            if (string.Equals(id, pbId, StringComparison.Ordinal))
                return metricId;
        }

        return null;
    }

    /// <summary>Drops the PBs whose source metric is hidden.</summary>
    public static PersonalBestsResult WithoutHidden(PersonalBestsResult result, IReadOnlyList<MetricDefinition> metrics)
    {
        ArgumentNullException.ThrowIfNull(result);
        ArgumentNullException.ThrowIfNull(metrics);

        // Visibility is compared by exact, case-sensitive string match.
        var hidden = metrics
            .Where(m => m.Visibility == "hidden")
            .Select(m => m.MetricId)
            .ToHashSet(StringComparer.Ordinal);

        // Returns a copy with a filtered list; the input result is left unchanged.
        return result with
        {
            Items = result.Items
                .Where(i =>
                {
                    // PBs with no source metric, such as the win streak, are never dropped, since
                    // there is no metric to be hidden.
                    var source = SourceMetricOf(i.MetricId);
                    return source is null || !hidden.Contains(source);
                })
                .ToList(),
        };
    }

    /// <summary>
    /// Computes the personal bests for the lobby scope, excluding private practice and hardcore matches. Only analyzed,
    /// complete matches that meet the metric's sample floor compete for a metric-backed best; the first match to reach
    /// the best value keeps it.
    /// </summary>
    public static PersonalBestsResult Compute(IEnumerable<MatchLite> matches, string lobbyScope, MetricCutoffs? cutoffs = null)
    {
        ArgumentNullException.ThrowIfNull(matches);

        // Sorting by start time with the match GUID as tie-breaker makes "first to reach the best"
        // deterministic when two matches share a start time.
        var chronological = matches
            .Where(m => CoachingLobby.InScope(m, lobbyScope) && !m.IsPracticePrivate && !m.IsHardcore)
            .OrderBy(m => m.StartTimeUtc)
            .ThenBy(m => m.MatchGuid)
            .ToList();

        var items = new List<PersonalBest>();

        foreach (var (pbId, metricId, lowerIsBetter) in MetricBests)
        {
            MatchLite? bestMatch = null;
            // Placeholder only; the first qualifying match is always taken because bestMatch is
            // still null, so a real best of 0 or a negative value is kept.
            var bestValue = 0d;

            // Only analyzed, complete matches compete for metric bests, while the win streak below
            // walks the full chronological list, so incomplete matches still break a streak.
            foreach (var match in chronological.Where(m => m.IsAnalyzed && m.IsComplete))
            {
                if (!match.TryGetMetric(metricId, cutoffs, out var value) || !MeetsBestMinimum(match, metricId))
                    continue;

                // Strict comparison: a later match that only ties the best value never replaces
                // it, so the earliest match at that value keeps the PB.
                if (bestMatch is not null && !(lowerIsBetter ? value < bestValue : value > bestValue))
                    continue;

                bestMatch = match;
                bestValue = value;
            }

            // A metric with no qualifying match produces no entry, so Items can hold fewer than
            // seven PBs, or none for an empty scope.
            if (bestMatch is not null)
                items.Add(new PersonalBest(pbId, bestValue, bestMatch.MatchGuid, bestMatch.StartTimeUtc, bestMatch.LobbyType));
        }

        // Computed after the metric bests, so when present the win streak is always the last item.
        var winStreak = LongestWinStreak(chronological);
        if (winStreak is not null)
            items.Add(winStreak);

        return new PersonalBestsResult(lobbyScope, items);
    }

    /// <summary>
    /// Longest run of consecutive wins across the lobby's matches in chronological order, attributed to the match that
    /// first reached that length; <c>null</c> if the player has no complete win.
    /// </summary>
    public static PersonalBest? LongestWinStreak(IReadOnlyList<MatchLite> chronological)
    {
        int best = 0, run = 0;
        MatchLite? bestMatch = null;

        foreach (var match in chronological)
        {
            // IsWin is nullable; a null outcome counts like a loss and resets the run.
            if (match.IsWin == true && match.IsComplete)
            {
                run++;
                // Strict `>`: the earliest match to reach a length holds it.
                if (run > best) { best = run; bestMatch = match; }
            }
            else
            {
                run = 0; // a loss or an unfinished match breaks the streak
            }
        }

        // The value is the run length as a double, e.g. wins in matches 2, 3, 4 then a loss gives
        // 3, attributed to match 4.
        return bestMatch is null ? null : new PersonalBest(PbWinStreak, best, bestMatch.MatchGuid, bestMatch.StartTimeUtc, bestMatch.LobbyType);
    }
}
