using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;

/// <summary>
/// A session's game phase changed. NewVersion is the session's phase version after the change, so
/// a consumer can drop events older than the phase it already holds.
/// </summary>
public sealed record MatchPhaseChangedEvent(
    GameSessionId SessionId,
    GamePhase OldPhase,
    GamePhase NewPhase,
    DateTimeOffset Timestamp,
    int NewVersion)
    : DomainEvent(Timestamp, Guid.NewGuid(), null, null, 1);
