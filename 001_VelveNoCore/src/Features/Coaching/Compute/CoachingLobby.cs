using VelveNo.Core.Domain.Constants;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Lobby-scope vocabulary shared by the CoachingAggregator, the scoped progress
/// overlay, and the composition-burden query so filter names cannot drift apart
/// across compute / overlay / burden.
/// </summary>
public static class CoachingLobby
{
    /// <summary>Lobby type id for ranked play.</summary>
    public const string RankedPlay = "ranked_play";

    /// <summary>Lobby type id for 4v4 Multiplayer.</summary>
    public const string Multiplayer = "multiplayer";

    /// <summary>Lobby type id for Private Match.</summary>
    public const string Private = "private";

    /// <summary>Scope id for ranked play only.</summary>
    public const string ScopeRanked = "ranked_play";

    /// <summary>Scope id that admits every match.</summary>
    public const string ScopeAll = "all";

    /// <summary>Scope id for Multiplayer only.</summary>
    public const string ScopeMultiplayer = "multiplayer";

    /// <summary>Scope id for COMPETITIVE lobbies — ranked + competitive-class private
    /// — the honest pool for the SR progress curve and the
    /// Summary KPI scope menu.</summary>
    public const string ScopeCompetitive = "competitive";

    /// <summary>Maps a raw lobbyType wire value to the known id, else null.</summary>
    public static string? Normalize(string? rawLobbyType)
    {
        // Unknown or null raw values map to null, and a null lobby matches neither ranked nor
        // multiplayer scope.
        return AnalysisLobbyTypes.Normalize(rawLobbyType) switch
        {
            AnalysisLobbyTypes.RankedPlay => RankedPlay,
            AnalysisLobbyTypes.Multiplayer => Multiplayer,
            AnalysisLobbyTypes.PrivateMatch => Private,
            _ => null,
        };
    }

    /// <summary>
    /// Applies a lobby scope id to a match: ranked scope is ranked_play only, competitive
    /// scope is competitive lobbies only, multiplayer scope is multiplayer only; any other
    /// scope admits every match. A PATCH must update the overlay in step with what the
    /// next compute pass will admit.
    /// </summary>
    /// <param name="match">The match to test.</param>
    /// <param name="lobbyScope">Scope id — ranked_play, competitive, multiplayer, or any other value for all.</param>
    public static bool InScope(MatchLite match, string lobbyScope)
    {
        // Any unrecognised scope id, including "all" or a typo, falls through to admit every
        // match.
        return lobbyScope switch
        {
            ScopeRanked => match.IsRanked,
            ScopeCompetitive => match.IsCompetitive,
            ScopeMultiplayer => match.LobbyType == Multiplayer,
            _ => true,
        };
    }

    /// <summary>Wire result strings that count as a win for aggregate win-rate display.</summary>
    public static bool IsWinResult(string result)
    {
        // Trim and invariant lower-casing accept " Victory " as a win; any other string, including
        // "loss" or empty, is not a win.
        var normalized = result.Trim().ToLowerInvariant();
        return normalized is "win" or "victory" or "won";
    }
}
