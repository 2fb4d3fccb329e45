using System;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;

/// <summary>
/// Integration event published when game window is bound.
/// </summary>
public sealed record GameWindowBound(
    Guid SessionId,
    nint WindowHandle,
    bool IsFullscreen,
    DateTimeOffset BoundAt
) : DomainEvent;
