using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Ports;

/// <summary>What an <see cref="InputEvent"/> carries.</summary>
public enum InputEventKind
{
    /// <summary>The session header: input type, controller and the clock the ticks are on.</summary>
    SessionMetadata,

    /// <summary>The controller's name and type, opening its pad trace.</summary>
    PadInfo,

    /// <summary>One written pad row.</summary>
    PadSample,

    /// <summary>A controller connected or disconnected.</summary>
    Connection,

    /// <summary>The closing summary: how many events the session wrote.</summary>
    SessionSummary,
}

/// <summary>One event of an input capture session, in the order it is written to the sidecar.</summary>
/// <param name="Ticks">Session clock ticks when the event happened.</param>
public sealed record InputEvent(InputEventKind Kind, long Ticks)
{
    public long Poll { get; init; }
    public ControllerState? State { get; init; }
    public string? ControllerName { get; init; }
    public string? ControllerType { get; init; }
    public string? InputType { get; init; }
    public long Frequency { get; init; }
    public long SessionOriginQpc { get; init; }
    public long TotalEvents { get; init; }
    public ConnectionEventType? Connection { get; init; }
}
