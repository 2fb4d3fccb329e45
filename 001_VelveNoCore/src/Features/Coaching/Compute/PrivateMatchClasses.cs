/*
 * Sorts private-match lobbies into a competitive or practice class, and gives the same rules both
 * as in-memory checks and as expression trees for queries. A match with an analysis summary is
 * classified from its end reason, team sizes, bot count and wager settings. A match without one
 * falls back to the agent's bot read and its recorded result. Apply writes the class onto the
 * match, while Effective, IsPractice and the query properties read it back, treating any value
 * other than competitive as practice. CombinedNumbers builds on this to decide which matches
 * count, and PrivateMatchOptions supplies the wager sizes that IsWager checks.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using VelveNo.Core.Domain.Constants;
using VelveNo.Models.DTO;
using VelveNo.Models.Generated;
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Features.Coaching.Compute;

public static class PrivateMatchClasses
{
    public const string Competitive = "competitive";

    public const string Practice = "practice";

    public const int MaxLength = 16;

    public const int CompetitivePlayersPerSide = 4;

    /// <summary>
    /// Shared empty set that SizesOn returns when no sizes are configured, so IsWager fails for
    /// every size.
    /// </summary>
    public static readonly IReadOnlySet<int> NoWagers = new HashSet<int>();

    public static readonly string[] PrivateLobbySpellings =
    [
        AnalysisLobbyTypes.PrivateMatch,
        "privatematch",
        "private match"
    ];

    public static readonly string[] RankedLobbySpellings =
    [
        AnalysisLobbyTypes.RankedPlay,
        "rankedplay",
        "ranked play"
    ];

    /// <summary>Null for a lobby that is not a private match.</summary>
    public static string? Classify(
        string? lobbyType,
        string modeVariant,
        string matchEndReason,
        int? ownPlayers,
        int? enemyPlayers,
        int? bots = null,
        string? modeId = null,
        int? wagerPlayers = null,
        IReadOnlySet<int>? wagerSizesOn = null)
    {
        // Any other lobby yields null, and Apply stores that null, clearing any earlier class.
        if (AnalysisLobbyTypes.Normalize(lobbyType) != "private_match") return null;

        // Competitive needs a cdl variant ended by score or time limit with no bots (null counts
        // as none), plus either a 4v4 or a qualifying wager; e.g. cdl, score_limit, bots 0, sides
        // 4 and 4 gives competitive, while sides 3 and 3 give practice unless 3 passes IsWager.
        var cdl = MatchModeVariants.Normalize(modeVariant) == "cdl";
        cdl &= matchEndReason is "score_limit" or "time_limit";
        cdl &= bots is null or 0;
        return cdl && (ownPlayers == CompetitivePlayersPerSide && enemyPlayers == CompetitivePlayersPerSide
               || IsWager(modeId, ownPlayers, enemyPlayers, wagerPlayers, wagerSizesOn))
            ? Competitive
            : Practice;
    }

    /// <summary>
    /// Every condition must hold: a stated size that is both in Wagers.Sizes and in wagerSizesOn,
    /// both sides equal to it, and a search mode; a null wagerSizesOn turns wagers off.
    /// </summary>
    public static bool IsWager(
        string? modeId,
        int? ownPlayers,
        int? enemyPlayers,
        int? wagerPlayers,
        IReadOnlySet<int>? wagerSizesOn) =>
        wagerPlayers is { } size &&
        VelveNo.Models.Mapping.Wagers.Sizes.Contains(size) &&
        wagerSizesOn is not null &&
        wagerSizesOn.Contains(size) &&
        ownPlayers == size &&
        enemyPlayers == size &&
        IsSearchMode(modeId);

    /// <summary>
    /// Unlike IsWager, this ignores bots, end reason, team sizes and enabled sizes, so it only says
    /// a wager is possible.
    /// </summary>
    public static bool CanBeWager(string? lobbyType, string modeVariant, string? modeId) =>
        AnalysisLobbyTypes.Normalize(lobbyType) == "private_match" &&
        MatchModeVariants.Normalize(modeVariant) == "cdl" &&
        IsSearchMode(modeId);

    public static bool IsSearchMode(string? modeId)
    {
        // Trimmed and lower-cased first; any id containing "search", or exactly "snd", qualifies,
        // and a null id becomes empty and fails.
        var id = modeId?.Trim().ToLowerInvariant() ?? string.Empty;
        return id.Contains("search", StringComparison.Ordinal) || id == "snd";
    }

    /// <summary>
    /// Returns the attested size only when it is a known size and the stored class makes the match
    /// competitive; the configured enabled sizes are not consulted here.
    /// </summary>
    public static int? WagerPlayersOf(string? lobbyType, string? storedClass, int? attestedWagerPlayers) =>
        attestedWagerPlayers is { } attested &&
        VelveNo.Models.Mapping.Wagers.Sizes.Contains(attested) &&
        Effective(lobbyType, storedClass) == Competitive
            ? attested
            : null;

    public static string? ClassifyUnanalysed(string? lobbyType, string modeVariant, int? agentBots, string? matchResult)
    {
        if (AnalysisLobbyTypes.Normalize(lobbyType) != "private_match") return null;

        var cdl = IsCdlPrivateLobby(lobbyType, modeVariant, agentBots);
        // Without a summary, a win or loss result is the only extra test; team sizes and end
        // reason are not checked on this path.
        cdl &= matchResult?.Trim().ToLowerInvariant() is "victory" or "win" or "won"
            or "defeat" or "loss" or "lost";
        return cdl ? Competitive : Practice;
    }

    /// <summary>
    /// Bots must be exactly 0 here, so a null read fails, whereas the summary path accepts null
    /// bots.
    /// </summary>
    public static bool IsCdlPrivateLobby(string? lobbyType, string modeVariant, int? agentBots) =>
        AnalysisLobbyTypes.Normalize(lobbyType) == "private_match" &&
        MatchModeVariants.Normalize(modeVariant) == "cdl" &&
        agentBots == 0;

    public static string? Classify(
        Match match,
        IReadOnlySet<int>? wagerSizesOn = null)
    {
        ArgumentNullException.ThrowIfNull(match);
        return Classify(match, match.MatchAnalysisSummary, wagerSizesOn);
    }

    public static string? Classify(
        Match match,
        MatchAnalysisSummary? summary,
        IReadOnlySet<int>? wagerSizesOn = null)
    {
        ArgumentNullException.ThrowIfNull(match);
        return summary is null
            ? ClassifyUnanalysed(match.LobbyType, match.ModeVariant, match.LobbyBots, match.MatchResult)
            : Classify(match.LobbyType, match.ModeVariant, summary.MatchEndReason, summary.OwnTeamPlayers,
                summary.EnemyTeamPlayers, LobbyBots(match.LobbyBots, summary.LobbyBots), match.ModeId,
                summary.WagerPlayers, wagerSizesOn);
    }

    /// <summary>
    /// Both reads present gives the larger, e.g. agent 0 and worker 2 gives 2; otherwise whichever
    /// one is present, or null.
    /// </summary>
    public static int? LobbyBots(int? agentRead, int? workerRead) =>
        agentRead is { } agent && workerRead is { } worker
            ? Math.Max(agent, worker)
            : agentRead ?? workerRead;

    public static bool Apply(
        Match match,
        IReadOnlySet<int>? wagerSizesOn = null)
    {
        var classification = Classify(match, wagerSizesOn);
        // Ordinal comparison treats two nulls as equal, so an unchanged null class reports false.
        if (string.Equals(classification, match.PrivateMatchClass, StringComparison.Ordinal)) return false;

        match.PrivateMatchClass = classification;
        return true;
    }

    /// <summary>The native lobby wins; a private match carries the class its read stored.</summary>
    public static string? Effective(string? lobbyType, string? storedClass)
    {
        if (AnalysisLobbyTypes.Normalize(lobbyType) != "private_match") return null;

        // Null or any unrecognised stored value falls to practice.
        return storedClass == Competitive ? Competitive : Practice;
    }

    public static bool IsPractice(string? lobbyType, string? storedClass) =>
        Effective(lobbyType, storedClass) == Practice;

    public static bool IsCompetitiveLobby(string? lobbyType, string? storedClass) =>
        AnalysisLobbyTypes.Normalize(lobbyType) == "ranked_play" ||
        Effective(lobbyType, storedClass) == Competitive;

    /// <summary>
    /// The query forms compare the lower-cased lobby type with the constant instead of calling
    /// Normalize, keeping them as expression trees a query provider can translate; a null class
    /// counts as practice, as in Effective.
    /// </summary>
    public static Expression<Func<Match, bool>> IsPracticeQuery { get; } =
        m => m.LobbyType != null &&
             m.LobbyType.ToLower() == AnalysisLobbyTypes.PrivateMatch &&
             (m.PrivateMatchClass == null || m.PrivateMatchClass == Practice);

    /// <summary>
    /// The negation of IsPracticeQuery: a null lobby type or a non-private lobby is never practice.
    /// </summary>
    public static Expression<Func<Match, bool>> NotPracticeQuery { get; } =
        m => m.LobbyType == null ||
             m.LobbyType.ToLower() != AnalysisLobbyTypes.PrivateMatch ||
             m.PrivateMatchClass == Competitive;

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this reads as ranked play, or a private match whose
    /// stored class is competitive.
    /// </summary>
    public static Expression<Func<Match, bool>> IsCompetitiveLobbyQuery { get; } =
        m => m.LobbyType != null && m.LobbyType.ToLower() == AnalysisLobbyTypes.RankedPlay ||
             m.LobbyType != null && m.LobbyType.ToLower() == AnalysisLobbyTypes.PrivateMatch &&
             m.PrivateMatchClass == Competitive;
}

public static class CombinedNumbers
{
    /// <summary>
    /// A match counts when it is not practice, not hardcore, and its end reason is complete.
    /// </summary>
    public static bool Counts(
        string? lobbyType,
        string? privateMatchClass,
        bool isHardcore,
        string? matchEndReason) =>
        !PrivateMatchClasses.IsPractice(lobbyType, privateMatchClass) &&
        !isHardcore &&
        MatchEndReasons.IsComplete(matchEndReason);

    /// <summary>
    /// Mirrors Counts for queries, but hardcore is tested through the ModeVariant string, and
    /// Compose inlines the complete-result expression.
    /// </summary>
    public static Expression<Func<Match, bool>> CountsQuery { get; } =
        m => (m.LobbyType == null || m.LobbyType.ToLower() != AnalysisLobbyTypes.PrivateMatch ||
              m.PrivateMatchClass == PrivateMatchClasses.Competitive) &&
             m.ModeVariant != "hardcore" &&
             StatisticsMatchResults.CountsAsCompleteQuery.Compose(m);
}


public sealed class PrivateMatchOptions
{
    public const string ConfigurationSection = "PrivateMatches";

    public List<int> WagerPlayersPerSide { get; set; } = [];

    /// <summary>
    /// Configured sizes absent from Wagers.Sizes are dropped, so a list holding only unknown sizes
    /// yields an empty set; an empty list returns the shared NoWagers.
    /// </summary>
    public IReadOnlySet<int> SizesOn() =>
        WagerPlayersPerSide.Count == 0
            ? PrivateMatchClasses.NoWagers
            : WagerPlayersPerSide.Where(Wagers.Sizes.Contains).ToHashSet();
}
