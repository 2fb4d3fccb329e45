/*
 * Immutable event marking one match's facts to be sealed.
 */
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// It carries only ids, timing and tracing data, and Version is fixed at 1 rather than passed in.
/// </summary>
public sealed record SealMatchFacts(
    GameSessionId SessionId,
    MatchId MatchId,
    System.DateTimeOffset Timestamp,
    System.Guid EventId,
    System.Guid? CorrelationId = null,
    System.Guid? CausationId = null)
    : DomainEvent(Timestamp, EventId, CorrelationId, CausationId, Version: 1);
