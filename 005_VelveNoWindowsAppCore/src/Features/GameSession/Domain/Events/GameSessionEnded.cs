using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;

/// <summary>
/// Raised when a game session ends.
/// </summary>
public sealed record GameSessionEnded(
    Guid SessionId,
    DateTimeOffset EndedAt) : DomainEvent;
