/*
 * Abstract base for the match event records that ties each event to a session and a match on top
 * of DomainEvent.
 */
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// Version is passed to DomainEvent last, after CausationId, while SessionId, MatchId and Meta are
/// kept on this record alone.
/// </summary>
public abstract record MatchEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null
) : DomainEvent(Timestamp, EventId, CorrelationId, CausationId, Version);
