/*
 * Immutable event requesting that recording for one match stop after Delay.
 */
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// It takes no Meta argument, and the base receives only timing and tracing ids, with Version fixed
/// at 1.
/// </summary>
public sealed record StopRecording(
    GameSessionId SessionId,
    MatchId MatchId,
    System.TimeSpan Delay,
    System.DateTimeOffset Timestamp,
    System.Guid EventId,
    System.Guid? CorrelationId = null,
    System.Guid? CausationId = null)
    : DomainEvent(Timestamp, EventId, CorrelationId, CausationId, Version: 1);
