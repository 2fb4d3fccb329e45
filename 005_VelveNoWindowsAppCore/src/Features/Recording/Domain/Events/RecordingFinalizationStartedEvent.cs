/*
 * Defines the immutable event for the start of a recording's finalization, naming the temporary
 * file path it begins from.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

/// <summary>
/// Session, match, time and tracing fields go to the RecordingEvent base, while RecordingId and
/// TempPath stay on this record.
/// </summary>
public sealed record RecordingFinalizationStartedEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    RecordingId RecordingId,
    string TempPath,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
