/*
 * Immutable event requesting a finalization window of the given Duration for one match.
 */
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// Session and match ids stay on this record; the DomainEvent base receives timing and tracing ids,
/// with Version fixed at 1.
/// </summary>
public sealed record OpenFinalizationWindow(
    GameSessionId SessionId,
    MatchId MatchId,
    System.TimeSpan Duration,
    System.DateTimeOffset Timestamp,
    System.Guid EventId,
    System.Guid? CorrelationId = null,
    System.Guid? CausationId = null)
    : DomainEvent(Timestamp, EventId, CorrelationId, CausationId, Version: 1);
