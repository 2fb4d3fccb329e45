using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

/// <summary>
/// Audio capture started — mic đã bắt.
/// </summary>
public sealed record AudioCaptureStartedEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    string DeviceName,
    int SampleRate,
    int Channels,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);

/// <summary>
/// Audio capture stopped — mic closed.
/// </summary>
public sealed record AudioCaptureStoppedEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    long SamplesRecorded,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
