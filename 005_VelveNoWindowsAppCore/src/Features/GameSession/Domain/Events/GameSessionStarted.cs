using System;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;

/// <summary>
/// Integration event published when a game session starts.
/// </summary>
public sealed record GameSessionStarted(
    Guid SessionId,
    string GameName,
    int ProcessId,
    nint WindowHandle,
    DateTimeOffset StartedAt,
    StartMode Mode = StartMode.Automatic
) : DomainEvent;
