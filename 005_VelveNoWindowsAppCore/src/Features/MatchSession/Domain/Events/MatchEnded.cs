/*
 * Event record for a finished match that adds an outcome and a free-text end reason to the shared
 * match fields.
 */
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// EndReason is a plain string, so nothing here limits its values.
/// </summary>
public sealed record MatchEnded(
    GameSessionId SessionId,
    MatchId MatchId,
    MatchOutcome Outcome,
    string EndReason,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null
) : MatchEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
