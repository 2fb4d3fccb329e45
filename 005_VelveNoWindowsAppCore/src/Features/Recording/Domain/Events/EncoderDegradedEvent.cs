using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

/// <summary>
/// Encoder degraded — FPS giảm do backpressure.
/// </summary>
public sealed record EncoderDegradedEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    EncoderDegradationReason Reason,
    int DroppedFrames,
    long BackpressureMs,
    double CurrentFps,
    double TargetFps,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
