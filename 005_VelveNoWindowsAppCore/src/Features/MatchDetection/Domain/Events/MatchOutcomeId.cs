namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>Closed vocabulary of match outcome ids; the device reports the semantic result directly.</summary>
public enum MatchOutcomeId
{
    /// <summary>
    /// Values are grouped in blocks of 100 per game (CoD 1xx, CS2 2xx, Valorant 3xx, Apex 4xx) with
    /// generic outcomes at 9xx. New members go in their game's block and existing numbers never
    /// move. Unknown = 0 is what a default value carries.
    /// </summary>
    Unknown = 0,
    /// <summary>
    /// The game-neutral outcomes OutcomeCandidate carries; None is the same zero as Unknown.
    /// </summary>
    None = 0,
    Victory = 1,
    Defeat = 2,
    Draw = 3,
    CodVictory = 100,
    CodDefeat = 101,
    CodDraw = 102,
    CodTopThree = 103,
    CodTopTen = 104,
    Cs2TerroristWin = 200,
    Cs2CounterTerroristWin = 201,
    Cs2Draw = 202,
    ValorantAttackersWin = 300,
    ValorantDefendersWin = 301,
    ValorantDraw = 302,
    ApexChampion = 400,
    ApexTopThree = 401,
    ApexTopFive = 402,
    ApexTopTen = 403,
    GenericWin = 900,
    GenericLoss = 901,
    GenericDraw = 902,
    GenericDisconnect = 903,
    GenericAbandoned = 904,
}
