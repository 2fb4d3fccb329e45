/*
 * Event record for a detected match that adds mode, map, a confidence value and a sequence number
 * to the shared match fields.
 */
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// GameMode, MapName, Confidence and DetectedSequence stay on this record, and the other parameters
/// are forwarded to MatchEvent.
/// </summary>
public sealed record MatchDetected(
    GameSessionId SessionId,
    MatchId MatchId,
    string GameMode,
    string MapName,
    DetectionConfidence Confidence,
    int DetectedSequence,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null
) : MatchEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
