/*
 * Defines the immutable event marking a recording as finalized, reporting its final file path, its
 * size in bytes and its duration.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

/// <summary>
/// Carries RecordingId like RecordingFinalizationStartedEvent, so the two events can be paired by
/// that id.
/// </summary>
public sealed record RecordingFinalizationCompletedEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    RecordingId RecordingId,
    string FinalPath,
    long FileSizeBytes,
    TimeSpan Duration,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
