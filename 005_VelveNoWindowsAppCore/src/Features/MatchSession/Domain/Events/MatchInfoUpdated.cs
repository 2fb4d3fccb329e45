/*
 * Immutable record of one match's inferred map name and game mode, each with an optional
 * confidence, plus external match id and policy version, passing identity, timing and tracing data
 * to the MatchEvent base.
 */
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// MatchInfoUpdated - map/mode metadata has been inferred.
/// MapConfidence and ModeConfidence are carried with each update.
/// </summary>
public sealed record MatchInfoUpdated(
    GameSessionId SessionId,
    MatchId MatchId,
    string MapName,
    float? MapConfidence,
    string GameMode,
    float? ModeConfidence,
    string ExternalMatchId,
    string PolicyVersion,
    System.DateTimeOffset Timestamp,
    System.Guid EventId,
    int Version = 1,
    System.Guid? CorrelationId = null,
    System.Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : MatchEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta)
{
    /// <summary>
    /// Outside the positional constructor, so it is set only through an object initializer, yet
    /// still counts in record equality.
    /// </summary>
    public string ModeVariant { get; init; }
}
