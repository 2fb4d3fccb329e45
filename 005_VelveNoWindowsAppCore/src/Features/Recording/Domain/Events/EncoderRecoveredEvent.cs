using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

/// <summary>
/// Encoder recovered — FPS trở lại mức đạt.
/// </summary>
public sealed record EncoderRecoveredEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    double CurrentFps,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
