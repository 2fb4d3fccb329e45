using Google.Protobuf.Reflection;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// Mirrors the proto <c>GamePhase</c> enum. Values must round-trip exactly to the
/// numbering in <c>Contracts/match_lifecycle.proto</c> for gRPC over TCP to
/// deserialise correctly against the .NET client — change one, the other will
/// silently decode the wrong phase.
/// </summary>
public enum GamePhase
{
    /// <summary>
    /// The proto has no UNKNOWN phase, so zero stands for an unset phase.
    /// </summary>
    [OriginalName("GAME_PHASE_UNSPECIFIED")]
    Unspecified = 0,
    [OriginalName("NOT_IN_GAME")]
    NotInGame = 1,
    [OriginalName("IN_MENUS")]
    InMenus = 2,
    [OriginalName("IN_LOBBY")]
    InLobby = 3,
    [OriginalName("MATCH_STARTING")]
    MatchStarting = 4,
    [OriginalName("IN_MATCH")]
    InMatch = 5,
    /// <summary>
    /// MatchEnding comes before the match is finalized; it is not a terminal outcome.
    /// </summary>
    [OriginalName("MATCH_ENDING")]
    MatchEnding = 6,
}
