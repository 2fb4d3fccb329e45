using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Application.Events;

/// <summary>
/// Internal event that carries a session's runtime resources to InMemoryGameSessionQuery.
/// Bridges the application layer to the query layer without exposing runtime resources to domain events.
/// </summary>
internal sealed record GameSessionRuntimeBound(
    Guid SessionId,
    IFrameBus FrameBus,
    ISessionClock Clock,
    IWgcCaptureManager? WgcManager = null,
    ICaptureCountersSource? CaptureCounters = null) : DomainEvent;

/// <summary>
/// Event sent when a game session's runtime resources are no longer available.
/// Triggers cleanup of runtime resources from cache.
/// </summary>
internal sealed record GameSessionRuntimeUnbound(
    Guid SessionId,
    DateTimeOffset Timestamp) : DomainEvent;
