/*
 * Defines an immutable event that snapshots diagnostics when a recording stops: the stop reason,
 * the match facts at that moment and video statistics.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

/// <summary>
/// Version defaults to 1, and the tracing ids and Meta default to null.
/// </summary>
public sealed record RecordingDiagnosticsCaptured(
    GameSessionId SessionId,
    MatchId MatchId,
    string StopReason,
    MatchFacts FactsAtStop,
    RecordingVideoStats Video,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
