namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// Health classification derived from the counter invariants.
/// </summary>
public enum CaptureHealthStatus
{
    /// <summary>
    /// Capture has not received a frame yet (or has stopped).
    /// </summary>
    Inactive,

    /// <summary>
    /// Frames received; none lost, no GPU copy failure.
    /// </summary>
    Healthy,

    /// <summary>
    /// A GPU copy failure occurred, but the JPEG fallback is still working.
    /// </summary>
    Degraded,

    /// <summary>
    /// Frames are arriving but consumers are lagging; drops are occurring.
    /// </summary>
    Unhealthy,

    /// <summary>
    /// Capture failed permanently.
    /// </summary>
    Failed,
}
