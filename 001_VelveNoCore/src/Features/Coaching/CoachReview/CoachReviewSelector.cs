/*
 * Chooses a small, ordered set of review picks from scored candidates. Select splits non-match
 * candidates into nice and fix pools and gets slot counts from the grade through Mix. It then
 * fills slots in stages: goal-linked fixes with a paired nice moment, ranked fixes, second picks
 * of fix types for lower grades, and finally ranked nices. Local sets of used ids, type keys,
 * fights and windows stop picks from overlapping. Ranking uses the FixPriority and NicePriority
 * positions and pushes recent types back. Afterwards, fixes are paired with picked nices, goals
 * are attached by metric, and picks are sorted by start time, with match notes and pattern themes
 * returned alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Features.Coaching.CoachReview;

/// <summary>
/// Ordering and caps for the deterministic review digest.
/// </summary>
public static class CoachReviewSelector
{
    /// <summary>
    /// Every fill loop in Select stops once the total number of picks reaches this cap.
    /// </summary>
    public const int MaxPicks = 5;
    public const int MaxGoalAndFix = 3;
    public const int MaxNice = 2;
    /// <summary>
    /// Only the first MaxGoals goals are used, both for goal-driven picks and for tagging picks by
    /// metric afterwards.
    /// </summary>
    public const int MaxGoals = 3;
    /// <summary>
    /// A fix below this Clarity cannot serve a goal; a missing Clarity counts as 1 and passes.
    /// </summary>
    public const double GoalClarityFloor = 0.5;


    /// <summary>
    /// Once this many fix-or-goal picks, or this many nice picks, are taken, candidates whose type
    /// key is in recentTypes sort after all other candidates of that tag.
    /// </summary>
    public const int FixedSlots = 2;
    public const int RotationLookback = 3;
    /// <summary>
    /// Patterns seen fewer times than this never become themes.
    /// </summary>
    public const int PatternMinCount = 3;
    /// <summary>
    /// FixKey returns this key for a diedWithUtility candidate judged a hill break, so it ranks at
    /// its own FixPriority position, well ahead of plain diedWithUtility.
    /// </summary>
    public const string DiedWithUtilityHillBreak = "diedWithUtility:hillBreak";
    /// <summary>
    /// NiceKey returns this for a clutch against at most one opponent, so it ranks below other
    /// clutches.
    /// </summary>
    public const string ClutchOneVsOne = "clutch:1v1";

    /// <summary>
    /// When false, RankFix and RankNice skip the recent-type demotion, and ordering starts at
    /// priority.
    /// </summary>
    public static readonly bool FixRotation = true;
    public static readonly bool NiceRotation = true;

    /// <summary>
    /// List position is the rank FixRank returns, so earlier entries are picked first; any key not
    /// listed ranks after all 26 entries.
    /// </summary>
    public static readonly IReadOnlyList<string> FixPriority =
    [
        "dyingPush", "crosshairOff", "onYourMinimap", "diedFirst", "reloadingAtAppear", "caughtSprinting",
        "notAimedIn", "brokeHillShort", "sameSpot", "samePushSpot", "slowToFire", "slowToReact",
        "missedShots", "shotBodies", "enteredLow", "diedRotating", "earlyDeath", "flankedOnHill",
        "threwLead", "tookOutnumbered", "pushedOutnumbered", "pushedInHurt", "diedWithUtility:hillBreak",
        "satOnBomb", "earlyRotation", "diedWithUtility",
    ];

    /// <summary>
    /// List position is the rank NiceRank returns; any key not listed ranks after all 14 entries.
    /// </summary>
    public static readonly IReadOnlyList<string> NicePriority =
    [
        "multiKill", "clutch", "hillKills", "firstBlood", "preaimedWon", "clutch:1v1", "tradedTeammate",
        "headshotKill", "wonFirstShot", "minimapTurn", "heldHill", "fastKill", "longLife", "heldHillTwo",
    ];

    public static readonly IReadOnlySet<string> SkillNice = new HashSet<string>(StringComparer.Ordinal)
    {
        "preaimedWon", "wonFirstShot", "fastKill", "headshotKill",
    };

    public static readonly IReadOnlySet<string> OutcomeNice = new HashSet<string>(StringComparer.Ordinal)
    {
        "multiKill", "longLife", "hillKills", "heldHill", "clutch", "firstBlood", "tradedTeammate",
    };

    public static readonly IReadOnlySet<string> ObjectiveNice = new HashSet<string>(StringComparer.Ordinal)
    {
        "firstBlood", "heldHill", "hillKills", "heldHillTwo",
    };

    public static readonly IReadOnlySet<string> ObjectiveFix = new HashSet<string>(StringComparer.Ordinal)
    {
        "diedFirst", "earlyDeath", "diedRotating", "earlyRotation", "dyingPush", "pushedOutnumbered",
        "brokeHillShort", "oneSidePush", "flankedOnHill", "samePushSpot", "lateRetake", "latePostPlant",
        "satOnBomb", "sameSetup", "threwLead",
    };

    /// <summary>
    /// These types can never be picked a second time through Repeatable, and they never become
    /// themes.
    /// </summary>
    public static readonly IReadOnlySet<string> NoPattern = new HashSet<string>(StringComparer.Ordinal)
    {
        "diedWithUtility", "sameSpot", "samePushSpot",
    };

    /// <summary>
    /// The grade is trimmed and upper-cased, and only its first letter counts: " b+" gives true,
    /// "A" or "S" gives false, and null or blank gives false.
    /// </summary>
    public static bool RepeatsAllowed(string grade)
    {
        var g = (grade ?? string.Empty).Trim().ToUpperInvariant();
        return g.Length > 0 && "BCDF".Contains(g[0]);
    }

    /// <summary>Returns the nice and fix slot counts for a grade.</summary>
    public static (int, int) Mix(string grade)
    {
        // For example, "s" gives (3, 2), "d-" gives (1, 4), and "A", "B" or null gives (2, 3);
        // each pair sums to MaxPicks.
        var g = (grade ?? string.Empty).Trim().ToUpperInvariant();
        if (g.StartsWith('S'))
            return (3, 2);
        if (g.StartsWith('C') || g.StartsWith('D') || g.StartsWith('F'))
            return (1, 4);
        return (2, 3);
    }

    /// <summary>
    /// Removes diedWithUtility fixes from any fight that also has a pushedInHurt fix. Fixes without
    /// a fight number stay, and the input list itself comes back when no pushedInHurt fix has a
    /// fight.
    /// </summary>
    public static IReadOnlyList<CoachReviewCandidate> HurtTakesItsFight(IReadOnlyList<CoachReviewCandidate> fix)
    {
        var hurt = new HashSet<int>(fix
            .Where(c => string.Equals(c.Type, Types.PushedInHurt, StringComparison.Ordinal) && c.Fight.HasValue)
            .Select(c => c.Fight.Value));
        if (hurt.Count == 0)
            return fix;

        return fix.Where(c =>
            !(string.Equals(c.Type, Types.DiedWithUtility, StringComparison.Ordinal)
              && c.Fight is int fight
              && hurt.Contains(fight))).ToList();
    }

    /// <summary>
    /// Treats tookOutnumberedClocked as tookOutnumbered, so the two count as one type for used-type
    /// checks, rotation, repeat counts and de-duplication.
    /// </summary>
    public static string TypeKey(string type) =>
        string.Equals(type, Types.TookOutnumberedClocked, StringComparison.Ordinal) ? Types.TookOutnumbered : type;

    /// <summary>
    /// pushedOutnumbered always counts; diedWithUtility counts only when its "outnumbered" evidence
    /// text is exactly "true", compared with case sensitivity.
    /// </summary>
    public static bool IsHillBreak(CoachReviewCandidate c) =>
        string.Equals(c.Type, Types.PushedOutnumbered, StringComparison.Ordinal)
        || (string.Equals(c.Type, Types.DiedWithUtility, StringComparison.Ordinal)
            && c.EvidenceText.TryGetValue("outnumbered", out var outnumbered)
            && outnumbered == "true");

    /// <summary>
    /// The stages run in a fixed order because each Take narrows what later stages may pick: goals
    /// claim fix slots and nice pairs first, then free fixes, then repeats, then nices.
    /// </summary>
    public static CoachReviewSelection Select(
        IReadOnlyList<CoachReviewCandidate> candidates,
        IReadOnlyList<CoachReviewBlockPattern> patterns,
        IReadOnlyList<CoachReviewGoal> goals,
        IReadOnlySet<string> recentTypes,
        string grade = null)
    {
        var (niceSlots, fixSlots) = Mix(grade);
        var picks = new List<CoachReviewSelectedPick>();
        var usedTypes = new HashSet<string>(StringComparer.Ordinal);
        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        var usedFights = new HashSet<int>();
        var usedWindows = new HashSet<string>(StringComparer.Ordinal);

        // Match-window candidates never become picks; MatchNotes reports them separately.
        var nice = candidates.Where(c => c.Tag == "nice" && !IsMatchNote(c)).ToList();
        // Candidates tagged anything other than "nice" or "fix" are ignored here.
        var fix = HurtTakesItsFight(candidates.Where(c => c.Tag == "fix" && !IsMatchNote(c)).ToList());

        var pairOf = new Dictionary<string, string>(StringComparer.Ordinal);
        var byId = new Dictionary<string, CoachReviewCandidate>(StringComparer.Ordinal);
        // The lookup includes match notes; with a duplicate Id, TryAdd keeps the first candidate.
        foreach (var candidate in candidates)
            byId.TryAdd(candidate.Id, candidate);

        // Recent types are normalised through TypeKey so that they match the keys used in ranking.
        var recent = new HashSet<string>(recentTypes.Select(TypeKey), StringComparer.Ordinal);

        // Goal picks count against the fix slots.
        int FixCount() => picks.Count(p => p.Tag is "goal" or "fix");
        int NiceCount() => picks.Count(p => p.Tag == "nice");

        // Two candidates clash if they share a fight number or the same round/hill window key; a
        // candidate with neither never clashes on this check.
        bool FightOrWindowFree(CoachReviewCandidate c)
        {
            if (c.Fight is int fight && usedFights.Contains(fight))
                return false;
            var window = WindowKey(c);
            return window == null || !usedWindows.Contains(window);
        }

        bool Free(CoachReviewCandidate c) =>
            !usedIds.Contains(c.Id)
            && !usedTypes.Contains(TypeKey(c.Type))
            && FightOrWindowFree(c);

        // Allows a second pick of a type key already picked exactly once, so no type key appears
        // more than twice. NoPattern is checked against the raw Type.
        bool Repeatable(CoachReviewCandidate c) =>
            !usedIds.Contains(c.Id)
            && !NoPattern.Contains(c.Type)
            && picks.Count(p => string.Equals(TypeKey(p.Candidate.Type), TypeKey(c.Type), StringComparison.Ordinal)) == 1
            && FightOrWindowFree(c);

        // Every pick must go through here so that later Free, Repeatable and rotation checks see
        // it.
        void Take(CoachReviewCandidate c, string tag, int? goalId)
        {
            picks.Add(new CoachReviewSelectedPick(c, tag, goalId, null));
            usedIds.Add(c.Id);
            usedTypes.Add(TypeKey(c.Type));
            if (c.Fight is int fight)
                usedFights.Add(fight);
            var window = WindowKey(c);
            if (window != null)
                usedWindows.Add(window);
        }

        // The rotation key reads FixCount while sorting, so after two fix picks a recent type
        // falls behind every non-recent one, whatever its priority. Ties then go to higher Cost,
        // then to Id, which keeps the result deterministic.
        IOrderedEnumerable<CoachReviewCandidate> RankFix(IEnumerable<CoachReviewCandidate> pool) => pool
            .OrderBy(c => FixRotation && FixCount() >= FixedSlots && recent.Contains(TypeKey(c.Type)) ? 1 : 0)
            .ThenBy(FixRank)
            .ThenByDescending(c => c.Cost.GetValueOrDefault())
            .ThenBy(c => c.Id, StringComparer.Ordinal);

        // Mirrors RankFix, using Value in place of Cost; the threshold is FixedSlots, compared
        // against the nice count.
        IOrderedEnumerable<CoachReviewCandidate> RankNice(IEnumerable<CoachReviewCandidate> pool) => pool
            .OrderBy(c => NiceRotation && NiceCount() >= FixedSlots && recent.Contains(TypeKey(c.Type)) ? 1 : 0)
            .ThenBy(NiceRank)
            .ThenByDescending(c => c.Value.GetValueOrDefault())
            .ThenBy(c => c.Id, StringComparer.Ordinal);

        // Each goal, in order, claims at most one free fix on its metric, the one with the highest
        // Cost, and tags it "goal".
        foreach (var goal in goals.Take(MaxGoals))
        {
            if (FixCount() >= fixSlots)
                break;

            var miss = fix
                .Where(c => Free(c)
                            && string.Equals(c.MetricId, goal.MetricId, StringComparison.Ordinal)
                            && c.Clarity.GetValueOrDefault(1d) >= GoalClarityFloor)
                .OrderByDescending(c => c.Cost.GetValueOrDefault())
                .ThenBy(c => c.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (miss is null)
                continue;

            Take(miss, "goal", goal.GoalId);
            // Pairing runs straight after the goal pick, so a paired nice can use up a nice slot
            // before the ranked nice fill runs.
            if (NiceCount() < niceSlots)
            {
                var pair = PairFor(miss, nice, Free, byId);
                if (pair is not null)
                {
                    Take(pair, "nice", null);
                    pairOf[miss.Id] = pair.Id;
                }
            }
        }

        // Fills the remaining fix slots with distinct type keys in RankFix order.
        while (FixCount() < fixSlots && picks.Count < MaxPicks)
        {
            var next = RankFix(fix.Where(Free)).FirstOrDefault();
            if (next is null)
                break;
            Take(next, "fix", null);
        }

        // For example, grade C has 4 fix slots; if only 3 distinct fix types are free, the fourth
        // slot can take a second candidate of a type already picked.
        if (RepeatsAllowed(grade))
        {
            while (FixCount() < fixSlots && picks.Count < MaxPicks)
            {
                var next = RankFix(fix.Where(Repeatable)).FirstOrDefault();
                if (next is null)
                    break;
                Take(next, "fix", null);
            }
        }

        // Nices are filled last, so fights and windows already used by fixes block them.
        while (NiceCount() < niceSlots && picks.Count < MaxPicks)
        {
            var next = RankNice(nice.Where(Free)).FirstOrDefault();
            if (next is null)
                break;
            Take(next, "nice", null);
        }

        // Only "fix"-tagged picks are paired here, each with a picked nice not yet paired to
        // anything, so each nice pairs with at most one fix.
        var pickedNice = picks.Where(p => p.Tag == "nice").Select(p => p.Candidate).ToList();
        var pairedNice = new HashSet<string>(pairOf.Values, StringComparer.Ordinal);
        foreach (var pick in picks.Where(p => p.Tag == "fix"))
        {
            // Free is not applied because these nices are already picked; PairFor still refuses a
            // nice in the fix's own fight.
            var pair = PairFor(pick.Candidate, pickedNice, c => !pairedNice.Contains(c.Id), byId);
            if (pair is not null)
            {
                pairOf[pick.Candidate.Id] = pair.Id;
                pairedNice.Add(pair.Id);
            }
        }

        // When several goals share a metric, the first one's GoalId wins.
        var goalByMetric = goals.Take(MaxGoals)
            .GroupBy(g => g.MetricId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First().GoalId, StringComparer.Ordinal);

        // A fix whose metric matches a goal is retagged "goal"; a nice only gets the GoalId and
        // keeps its tag; picks that already have a goal are left alone.
        for (int i = 0; i < picks.Count; i++)
        {
            var pick = picks[i];
            if (pick.GoalId.HasValue)
                continue;
            var metric = pick.Candidate.MetricId;
            if (metric != null && goalByMetric.TryGetValue(metric, out var goalId))
            {
                picks[i] = pick.Tag == "fix"
                    ? pick with { Tag = "goal", GoalId = goalId }
                    : pick with { GoalId = goalId };
            }
        }

        // PairId stays null for unpaired picks; the final order is chronological by StartMs, with
        // ties broken by Id.
        var ordered = picks
            .Select(p => p with { PairId = pairOf.GetValueOrDefault(p.Candidate.Id) })
            .OrderBy(p => p.Candidate.StartMs)
            .ThenBy(p => p.Candidate.Id, StringComparer.Ordinal)
            .ToList();

        // The first theme becomes the primary theme, or null when there are none.
        var themes = ThemesFor(patterns, candidates, ordered);
        return new CoachReviewSelection(ordered, themes.FirstOrDefault())
        {
            MatchNotes = MatchNotes(candidates),
            Themes = themes,
        };
    }

    public static bool IsMatchNote(CoachReviewCandidate c) =>
        c.Window is not null && c.Window.Kind == "match";

    /// <summary>
    /// Nice notes come before fix notes, and only the first note per type key is kept, so a nice
    /// note hides a fix note with the same key.
    /// </summary>
    public static IReadOnlyList<CoachReviewCandidate> MatchNotes(IReadOnlyList<CoachReviewCandidate> candidates)
    {
        var notes = candidates.Where(IsMatchNote).ToList();
        var niceNotes = notes
            .Where(c => c.Tag == "nice")
            .OrderBy(NiceRank)
            .ThenByDescending(c => c.Value.GetValueOrDefault())
            .ThenBy(c => c.Id, StringComparer.Ordinal);
        var fixNotes = notes
            .Where(c => c.Tag == "fix")
            .OrderBy(FixRank)
            .ThenByDescending(c => c.Cost.GetValueOrDefault())
            .ThenBy(c => c.Id, StringComparer.Ordinal);

        var seen = new HashSet<string>(StringComparer.Ordinal);
        return niceNotes.Concat(fixNotes).Where(c => seen.Add(TypeKey(c.Type))).ToList();
    }

    /// <summary>
    /// Needs a SyncMs on the miss. The pool holds allowed nices that have a SyncMs and are not in
    /// the miss's fight. Listed Pairs ids are tried in order: an id found directly in the pool
    /// wins. Otherwise, if that id's candidate in all has a fight, the pool nice from that fight
    /// with the same Skill and the lowest Id is used. Returns null when nothing matches.
    /// </summary>
    internal static CoachReviewCandidate PairFor(
        CoachReviewCandidate miss,
        IEnumerable<CoachReviewCandidate> nice,
        Func<CoachReviewCandidate, bool> allowed,
        IReadOnlyDictionary<string, CoachReviewCandidate> all = null)
    {
        if (!miss.SyncMs.HasValue)
            return null;

        var pool = nice.Where(c =>
            c.SyncMs.HasValue
            && !(c.Fight.HasValue && c.Fight == miss.Fight)
            && allowed(c)).ToList();

        foreach (var id in miss.Pairs)
        {
            var direct = pool.FirstOrDefault(c => string.Equals(c.Id, id, StringComparison.Ordinal));
            if (direct is not null)
                return direct;

            if (all != null && all.TryGetValue(id, out var listed) && listed.Fight is int fight)
            {
                var sameSkill = pool
                    .Where(c => c.Fight == fight && string.Equals(c.Skill, listed.Skill, StringComparison.Ordinal))
                    .OrderBy(c => c.Id, StringComparer.Ordinal)
                    .FirstOrDefault();
                if (sameSkill is not null)
                    return sameSkill;
            }
        }

        return null;
    }

    /// <summary>
    /// For example, a round window with N = 4 gives "round:4"; match windows, other kinds, or a
    /// missing N give null.
    /// </summary>
    internal static string WindowKey(CoachReviewCandidate c)
    {
        var window = c.Window;
        if (window is not null && (window.Kind == "round" || window.Kind == "hill") && window.N is int n)
            return $"{window.Kind}:{n}";
        return null;
    }

    public static string FixKey(CoachReviewCandidate c) =>
        IsHillBreak(c) && string.Equals(c.Type, Types.DiedWithUtility, StringComparison.Ordinal)
            ? DiedWithUtilityHillBreak
            : TypeKey(c.Type);

    /// <summary>
    /// Linear scan of FixPriority: "crosshairOff" gives 1, and an unlisted key gives 26.
    /// </summary>
    public static int FixRank(CoachReviewCandidate c)
    {
        var key = FixKey(c);
        for (int i = 0; i < FixPriority.Count; i++)
        {
            if (string.Equals(FixPriority[i], key, StringComparison.Ordinal))
                return i;
        }
        return FixPriority.Count;
    }

    /// <summary>
    /// A clutch counts as low priority when its "vs" evidence is 1 or less.
    /// </summary>
    internal static bool LowPriorityNice(CoachReviewCandidate c) =>
        string.Equals(c.Type, Types.Clutch, StringComparison.Ordinal)
        && c.Evidence.TryGetValue("vs", out var vs)
        && vs <= 1d;

    /// <summary>
    /// Unlike FixKey, this does not pass through TypeKey.
    /// </summary>
    public static string NiceKey(CoachReviewCandidate c) =>
        LowPriorityNice(c) ? ClutchOneVsOne : c.Type;

    public static int NiceRank(CoachReviewCandidate c)
    {
        var key = NiceKey(c);
        for (int i = 0; i < NicePriority.Count; i++)
        {
            if (string.Equals(NicePriority[i], key, StringComparison.Ordinal))
                return i;
        }
        return NicePriority.Count;
    }

    /// <summary>
    /// Keeps patterns seen at least PatternMinCount times whose type is a fix candidate or absent
    /// from the candidates, which drops types seen only as nices. Themes matching goal picks come
    /// first, then those matching any pick, then higher counts, then type name. Only the first
    /// theme per type key is kept.
    /// </summary>
    public static IReadOnlyList<CoachReviewBlockPattern> ThemesFor(
        IReadOnlyList<CoachReviewBlockPattern> patterns,
        IReadOnlyList<CoachReviewCandidate> candidates,
        IReadOnlyList<CoachReviewSelectedPick> picks)
    {
        var fixTypes = new HashSet<string>(
            candidates.Where(c => c.Tag == "fix").Select(c => c.Type),
            StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        return patterns
            .Where(p => p.Count >= PatternMinCount
                        && !NoPattern.Contains(p.Type)
                        && (fixTypes.Contains(p.Type) || !candidates.Any(c => c.Type == p.Type)))
            .OrderBy(p => picks.Any(x => x.Tag == "goal" && x.Candidate.Type == p.Type) ? 0 : 1)
            .ThenBy(p => picks.Any(x => x.Candidate.Type == p.Type) ? 0 : 1)
            .ThenByDescending(p => p.Count)
            .ThenBy(p => p.Type, StringComparer.Ordinal)
            .Where(p => seen.Add(TypeKey(p.Type)))
            .ToList();
    }

    /// <summary>
    /// String values compared against candidate Type throughout the selector.
    /// </summary>
    public static class Types
    {
        public const string Accuracy = "accuracy";
        public const string FastKill = "fastKill";
        public const string PreaimedWon = "preaimedWon";
        public const string WonFirstShot = "wonFirstShot";
        public const string MultiKill = "multiKill";
        public const string LongLife = "longLife";
        public const string TradedTeammate = "tradedTeammate";
        public const string Clutch = "clutch";
        public const string NotAimedIn = "notAimedIn";
        public const string CrosshairOff = "crosshairOff";
        public const string SlowToFire = "slowToFire";
        public const string SlowToReact = "slowToReact";
        public const string TookOutnumbered = "tookOutnumbered";
        public const string DiedWithUtility = "diedWithUtility";
        public const string HeadshotKill = "headshotKill";
        public const string UtilityWon = "utilityWon";
        public const string SameSpot = "sameSpot";
        public const string ReloadingAtAppear = "reloadingAtAppear";
        public const string EnteredLow = "enteredLow";
        public const string MissedShots = "missedShots";
        public const string FirstBlood = "firstBlood";
        public const string DiedFirst = "diedFirst";
        public const string EarlyDeath = "earlyDeath";
        public const string HeldHill = "heldHill";
        public const string HillKills = "hillKills";
        public const string DiedRotating = "diedRotating";
        public const string EarlyRotation = "earlyRotation";
        public const string DyingPush = "dyingPush";
        public const string PushedOutnumbered = "pushedOutnumbered";
        public const string TookOutnumberedClocked = "tookOutnumberedClocked";
        public const string HeldHillTwo = "heldHillTwo";
        public const string BrokeHillShort = "brokeHillShort";
        public const string OneSidePush = "oneSidePush";
        public const string FlankedOnHill = "flankedOnHill";
        public const string SamePushSpot = "samePushSpot";
        public const string LateRetake = "lateRetake";
        public const string LatePostPlant = "latePostPlant";
        public const string SatOnBomb = "satOnBomb";
        public const string SameSetup = "sameSetup";
        public const string ThrewLead = "threwLead";
        public const string BlewLead = "blewLead";
        public const string CameBack = "cameBack";
        public const string CaughtSprinting = "caughtSprinting";
        public const string MinimapTurn = "minimapTurn";
        public const string OnYourMinimap = "onYourMinimap";
        public const string ShotBodies = "shotBodies";
        public const string PushedInHurt = "pushedInHurt";
    }
}
