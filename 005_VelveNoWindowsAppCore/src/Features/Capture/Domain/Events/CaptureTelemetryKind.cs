namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Events;

/// <summary>
/// The kind of a capture telemetry event.
/// </summary>
public enum CaptureTelemetryKind
{
    Stalled,
    StallRecovered,
    /// <summary>
    /// Window was idle so no frames were expected; this is not counted as a stall.
    /// </summary>
    StallWindowIdle,

    /// <summary>
    /// Capture failed permanently; the failure event carries the typed cause.
    /// </summary>
    StallFailed,

    /// <summary>
    /// The capture process is delivering frames but none are reaching the frame bus
    /// (backpressure: a consumer cannot drain at the required rate). Distinct from
    /// <see cref="Stalled"/>, which means no frames are arriving at all.
    /// </summary>
    FramesNotPublished,
}
