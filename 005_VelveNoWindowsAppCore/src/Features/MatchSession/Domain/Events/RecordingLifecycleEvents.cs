using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// A match's recording was finalized into its final video and its match row saved.
/// </summary>
public sealed record RecordingFinalized(
    GameSessionId SessionId,
    MatchId MatchId,
    RecordingId RecordingId,
    string FinalVideoPath,
    DateTimeOffset Timestamp,
    Guid EventId,
    Guid? CorrelationId = null,
    Guid? CausationId = null)
    : DomainEvent(Timestamp, EventId, CorrelationId, CausationId, Version: 1);

/// <summary>
/// Intent: throw away the recording of a match (excluded mode, false start, policy discard).
/// DeclineRestOfMatch refuses any new recording start until the session is back in the lobby.
/// </summary>
public sealed record DiscardRecording(
    GameSessionId SessionId,
    MatchId MatchId,
    string Reason,
    DateTimeOffset Timestamp,
    Guid EventId,
    Guid? Correlation = null,
    Guid? Causation = null,
    bool DeclineRestOfMatch = false)
    : DomainEvent(Timestamp, EventId, Correlation, Causation, Version: 1);

/// <summary>
/// A match was not recorded because auto-record is off for its lobby; Reason is a stable code
/// ("auto_record_off", "auto_record_off_cdl").
/// </summary>
public sealed record MatchRecordingSkipped(
    GameSessionId SessionId,
    string? Game,
    string LobbyType,
    string Reason,
    DateTimeOffset Timestamp,
    Guid EventId,
    Guid? CorrelationId = null,
    Guid? CausationId = null)
    : DomainEvent(Timestamp, EventId, CorrelationId, CausationId, Version: 1);
