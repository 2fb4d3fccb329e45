using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;

/// <summary>
/// Raised when a game session fails.
/// </summary>
public sealed record GameSessionFailed(
    Guid SessionId,
    string Error,
    DateTimeOffset FailedAt,
    bool CaptureLost = false,
    bool DeviceLost = false) : DomainEvent;
