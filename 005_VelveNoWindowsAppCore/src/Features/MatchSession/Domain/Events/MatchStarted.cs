/*
 * Event record for a started match that adds mode, map, an optional player count and a debounce
 * delay to the shared match fields.
 */
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

public sealed record MatchStarted(
    GameSessionId SessionId,
    MatchId MatchId,
    string GameMode,
    string MapName,
    int? PlayerCount,
    TimeSpan DebounceDelay,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null
) : MatchEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta)
{
    /// <summary>
    /// ModeVariant is not a constructor parameter, so it stays null unless an object initializer or
    /// a with-expression sets it.
    /// </summary>
    public string? ModeVariant { get; init; }
}
