using Google.Protobuf.Reflection;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// String wire representation of the canonical game id is produced by callers
/// that need a stable logging/wire identifier — the enum is the in-.NET source of truth.
/// </summary>
public enum GameId
{
    /// <summary>
    /// Numbers and OriginalName strings are wire values; append new games at the end.
    /// </summary>
    [OriginalName("GAME_ID_UNSPECIFIED")]
    Unspecified = 0,
    [OriginalName("GAME_ID_CALL_OF_DUTY")]
    CallOfDuty = 1,
    [OriginalName("GAME_ID_CS2")]
    Cs2 = 2,
    [OriginalName("GAME_ID_VALORANT")]
    Valorant = 3,
    [OriginalName("GAME_ID_WARZONE")]
    Warzone = 4,
}
