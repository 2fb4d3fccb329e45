using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Models;

/// <summary>A started game session as the session query keeps it.</summary>
public sealed record GameSessionInfo(
    Guid SessionId,
    string GameName,
    int ProcessId,
    nint WindowHandle,
    bool IsFullscreen,
    DateTimeOffset StartedAt,
    StartMode Mode);
