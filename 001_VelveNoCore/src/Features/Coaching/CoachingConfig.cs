/*
 * Holds a game's coaching configuration (skill areas, metric definitions, season bands, rules,
 * playbook and mode groups) and answers lookups over it. Mode groups map mode ids to a group id.
 * CoachingConfig resolves a mode to its group, a group back to its modes, and a mode plus a wager
 * player count to a baseline group through Wagers. Each MetricDefinition has a global Visibility
 * with optional per-mode overrides. Its goal and coaching checks read the override for the given
 * mode before falling back to the global value, and ProfileOnly blocks both. IsMeasuredIn takes
 * the config so that a metric's MeasuredIn list can name whole mode groups.
 */
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Features.Coaching;

public sealed class CoachingConfig
{
    public string Game { get; set; } = string.Empty;

    public string Version { get; set; } = string.Empty;

    public List<string> AppliesToGames { get; set; } = [];

    public List<SkillAreaConfig> SkillAreas { get; set; } = [];

    public List<MetricDefinition> Metrics { get; set; } = [];

    public SeasonConfig Season { get; set; } = new();

    public CoachingRules Rules { get; set; } = new();

    public List<PlaybookEntryConfig> Playbook { get; set; } = [];

    public List<ModeGroupConfig> ModeGroups { get; set; } = [];

    /// <summary>
    /// Matching is case-insensitive, and the first group in list order that lists the mode wins. A
    /// null or blank mode id gives null, as does a mode that no group lists.
    /// </summary>
    public string? ModeGroupOf(string? modeId)
    {
        return string.IsNullOrWhiteSpace(modeId)
            ? null
            : ModeGroups.FirstOrDefault(g => g.ModeIds.Contains(modeId, StringComparer.OrdinalIgnoreCase))?.Id;
    }

    public IReadOnlyList<string> ModeIdsOf(string? groupId)
    {
        // The id first goes through ModeGroupIdOf, so a wager baseline group resolves to the snd
        // group's modes. Group ids are then compared ordinally, so case matters, and an unknown
        // group yields an empty list.
        var groupKey = ModeGroupIdOf(groupId);
        return ModeGroups.FirstOrDefault(g => string.Equals(g.Id, groupKey, StringComparison.Ordinal))?.ModeIds ?? [];
    }

    public string? BaselineGroupOf(string? modeId, int? wagerPlayers)
    {
        var modeGroup = ModeGroupOf(modeId);
        // Only the snd group splits by wager size, and only when the player count is one of
        // Wagers.Sizes. Any other count, or no count, keeps the plain mode group.
        if (modeGroup == "snd" && wagerPlayers.HasValue && Wagers.Sizes.Contains(wagerPlayers.Value))
        {
            return Wagers.GroupOf(modeGroup, wagerPlayers.Value);
        }

        return modeGroup;
    }

    /// <summary>
    /// Reverses the wager split in BaselineGroupOf: a group that Wagers maps to a player count
    /// collapses back to snd, and any other id passes through unchanged.
    /// </summary>
    public static string ModeGroupIdOf(string? baselineGroup)
    {
        var wagerSize = Wagers.PlayersOfGroup(baselineGroup);
        return wagerSize == null
            ? baselineGroup!
            : "snd";
    }
}

public sealed class ModeGroupConfig
{
    public string Id { get; set; } = string.Empty;

    public List<string> ModeIds { get; set; } = [];
}

public sealed class SkillAreaConfig
{
    public int Order { get; set; }

    public string Id { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;
}

public sealed class MetricDefinition
{
    public string MetricId { get; set; } = string.Empty;

    public string SkillArea { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Unit { get; set; } = string.Empty;

    public string Direction { get; set; } = string.Empty;

    public string Aggregation { get; set; } = string.Empty;

    public string Scope { get; set; } = string.Empty;

    public string Status { get; set; } = string.Empty;

    public string Visibility { get; set; } = VisibilityVisible;

    /// <summary>
    /// Per-mode overrides of Visibility, keyed by mode id. An empty map makes the metric use
    /// Visibility everywhere, which is what IsPerMode reports.
    /// </summary>
    public Dictionary<string, string> ModeVisibility { get; set; } = [];

    public List<string> GoalGames { get; set; } = [];

    public List<string> MeasuredIn { get; set; } = [];

    public int MinMatchesForBaseline { get; set; }

    public bool LobbyMixable { get; set; }

    public string? InsightKey { get; set; }

    public bool GradeInput { get; set; }

    public bool BaselineFallback { get; set; } = true;

    public DateTime? BaselineSinceUtc { get; set; }

    public bool PerFight { get; set; }

    public bool ProfileOnly { get; set; }

    public bool IsGoalEligible => !ProfileOnly && Visibility == VisibilityGoal;

    public bool IsCoachingVisible => !ProfileOnly && Visibility != VisibilityHidden;

    public bool IsPerMode => ModeVisibility.Count > 0;

    public string VisibilityIn(string? modeId)
    {
        if (!string.IsNullOrWhiteSpace(modeId))
        {
            foreach (var (mode, visibility) in ModeVisibility)
            {
                if (string.Equals(mode, modeId, StringComparison.OrdinalIgnoreCase))
                {
                    return visibility;
                }
            }
        }

        return Visibility;
    }

    public bool IsGoalEligibleIn(string? modeId)
        => !ProfileOnly && VisibilityIn(modeId) == VisibilityGoal;

    public bool IsCoachingVisibleIn(string? modeId)
        => !ProfileOnly && VisibilityIn(modeId) != VisibilityHidden;

    public IReadOnlyList<string> GoalModeIds =>
        ProfileOnly
            ? []
            : ModeVisibility.Where(kv => kv.Value == VisibilityGoal).Select(kv => kv.Key).ToList();

    /// <summary>
    /// True if any route to goal status exists: goal visibility globally, goal in at least one mode
    /// override, or visible globally with at least one game in GoalGames.
    /// </summary>
    public bool CanBeGoal =>
        IsGoalEligible || GoalModeIds.Count > 0 || (!ProfileOnly && Visibility == VisibilityVisible && GoalGames.Count > 0);

    public bool CoachLines { get; set; }

    public string? CoachDirectionFor(double? yourValue, double? reference)
    {
        if (!CoachLines || !yourValue.HasValue || !reference.HasValue)
        {
            return null;
        }

        // Any Direction other than "lower" is treated as higher-is-better, and a tie counts as
        // great. For example, with Direction lower, yourValue 5 and reference 3, worse is true and
        // the result is needsWork.
        var worse = Direction == "lower"
            ? yourValue.Value > reference.Value
            : yourValue.Value < reference.Value;

        return worse ? "needsWork" : "great";
    }

    /// <summary>
    /// A null or blank game fails the whitespace check before GoalGames is searched, so the
    /// null-forgiving game! in the callers only reaches this check.
    /// </summary>
    private bool GoalIn(string game)
        => !ProfileOnly
           && !string.IsNullOrWhiteSpace(game)
           && GoalGames.Contains(game, StringComparer.OrdinalIgnoreCase);

    public bool IsGoalEligibleFor(string? game)
        => IsGoalEligible || (Visibility == VisibilityVisible && GoalIn(game!));

    /// <summary>
    /// The per-game route applies only where the mode's effective visibility is visible, so a mode
    /// overridden to hidden stays ineligible even for a listed game.
    /// </summary>
    public bool IsGoalEligibleIn(string? modeId, string? game)
        => IsGoalEligibleIn(modeId)
           || (VisibilityIn(modeId) == VisibilityVisible && GoalIn(game!));

    public GoalPoolConfig? GoalPool { get; set; }

    public int? GoalMinSamples { get; set; }

    public double? GoalMinCoverage { get; set; }

    public string? CoverageOf { get; set; }

    public GoalDefaultConfig? DefaultGoal { get; set; }

    public string? SampleNoun { get; set; }

    public static readonly IReadOnlySet<string> Directions = new HashSet<string>(StringComparer.Ordinal)
    {
        "higher",
        "lower",
        "zero",
    };

    public static readonly IReadOnlySet<string> Scopes = new HashSet<string>(StringComparer.Ordinal)
    {
        "engagement",
        "match",
        "session",
    };

    public static readonly IReadOnlySet<string> Statuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "live",
        "rolling_out",
        "planned",
    };

    public static readonly IReadOnlySet<string> Visibilities = new HashSet<string>(StringComparer.Ordinal)
    {
        VisibilityGoal,
        VisibilityVisible,
        VisibilityHidden,
    };

    public const string VisibilityGoal = "goal";

    public const string VisibilityVisible = "visible";

    public const string VisibilityHidden = "hidden";

    public static readonly IReadOnlySet<string> CoverageOpportunities = new HashSet<string>(StringComparer.Ordinal)
    {
        "deaths",
        "kills",
        "fights",
    };

    public static readonly IReadOnlySet<string> SampleNouns = new HashSet<string>(StringComparer.Ordinal)
    {
        "fights",
        "reactions",
        "deaths",
        "kills",
        "shots",
        "rounds",
        "hills",
        "matches",
    };

    public bool IsMeasuredIn(string? modeId, CoachingConfig? config)
    {
        // An empty MeasuredIn means the metric is measured in every mode, even when modeId is
        // null.
        if (MeasuredIn.Count == 0)
        {
            return true;
        }

        if (string.IsNullOrWhiteSpace(modeId))
        {
            return false;
        }

        // Each entry may be a mode id or a mode group id. An entry naming a group whose ModeIds
        // include the given mode returns true, but group expansion happens only when config is
        // passed.
        foreach (var measured in MeasuredIn)
        {
            if (string.Equals(measured, modeId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (config != null && config.ModeIdsOf(measured).Contains(modeId, StringComparer.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

public sealed class GoalDefaultConfig
{
    public double Target { get; set; }

    public string Comparator { get; set; } = string.Empty;
}

public sealed class GoalPoolConfig
{
    public int MinMatches { get; set; }

    public int MinSamples { get; set; }
}

public sealed class SeasonConfig
{
    public string SeasonId { get; set; } = string.Empty;

    public string Game { get; set; } = string.Empty;

    public DateTime StartUtc { get; set; }

    public DateTime? EndUtc { get; set; }

    public int PlacementMatches { get; set; }

    public int SettleThreshold { get; set; }

    public List<BandConfig> Bands { get; set; } = [];

    public List<TierConfig> Tiers { get; set; } = [];

    public ResetRuleConfig ResetRule { get; set; } = new();
}

public sealed class BandConfig
{
    public string BandId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public string Tier { get; set; } = string.Empty;

    public int Division { get; set; }

    public int SrFloor { get; set; }

    public int? SrCeil { get; set; }

    public int Order { get; set; }
}
