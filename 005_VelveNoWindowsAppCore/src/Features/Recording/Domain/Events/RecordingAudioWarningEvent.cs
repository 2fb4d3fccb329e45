/*
 * Defines an immutable event reporting an audio warning for one named track and its configured
 * capture device during a match.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

/// <summary>
/// Only the three warning strings live on this record; every other parameter is forwarded unchanged
/// to RecordingEvent.
/// </summary>
public sealed record RecordingAudioWarningEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    string TrackName,
    string ConfiguredDeviceId,
    string WarningReason,
    DateTimeOffset Timestamp,
    Guid EventId,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta);
