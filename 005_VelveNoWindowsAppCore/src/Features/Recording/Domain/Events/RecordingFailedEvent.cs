using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

/// <summary>
/// Recording failed — capture không khởi tạo được.
/// </summary>
public sealed record RecordingFailedEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    RecordingFailureCode Code,
    string Reason,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
