using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;


namespace VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Events;


/// <summary>
/// Emitted when an InputCaptureSession is successfully started.
/// </summary>
public sealed record InputCaptureStartedEvent(
    InputSessionId SessionId,
    RecordingId RecordingId,
    DateTimeOffset StartedAt) : DomainEvent;


/// <summary>
/// Emitted when an InputCaptureSession has been stopped.
/// </summary>
public sealed record InputCaptureStoppedEvent(
    InputSessionId SessionId,
    RecordingId RecordingId,
    long FramesCaptured,
    DateTimeOffset StoppedAt,
    string? OutputPath = null) : DomainEvent;


/// <summary>
/// Emitted when a controller connects during a session.
/// </summary>
public sealed record ControllerConnectedEvent(
    InputSessionId SessionId,
    string ControllerName,
    DateTimeOffset ConnectedAt) : DomainEvent;


/// <summary>
/// Emitted when a controller disconnects during a session.
/// </summary>
public sealed record ControllerDisconnectedEvent(
    InputSessionId SessionId,
    string ControllerName,
    DateTimeOffset DisconnectedAt) : DomainEvent;


/// <summary>
/// Emitted when input capture runs in a degraded mode.
/// </summary>
public sealed record ControllerCaptureDegradedEvent(
    InputSessionId? SessionId,
    RecordingId RecordingId,
    string Reason,
    DateTimeOffset At) : DomainEvent;
