namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// Typed cause of a permanent capture failure; the composition root uses it to pick
/// the explanatory message.
/// </summary>
public enum CaptureFailureCause
{
    /// <summary>
    /// No more specific cause was recorded; the composition root picks a generic explanation.
    /// </summary>
    Unknown,
    /// <summary>
    /// These graphics-device causes mean the capture device itself was lost.
    /// </summary>
    DeviceRemoved,
    DeviceReset,
    DeviceHung,
    AccessLost,
    InvalidWindowHandle,
    /// <summary>
    /// A stop requested by the user is recorded as a failure cause too, so the message can say so.
    /// </summary>
    StoppedByUser,
    SizeChangeFailed,
    /// <summary>
    /// Capture never produced its first frame within the startup window.
    /// </summary>
    StartupTimeout,

    /// <summary>
    /// The target process is alive and its window exists, but capture produced no
    /// frames for too long; the monitor's restart attempts all failed.
    /// </summary>
    FrameStall,

    /// <summary>
    /// A started capture delivered no first frame in time.
    /// </summary>
    FirstFrameTimeout,

    /// <summary>
    /// The capture session could not be created or started.
    /// </summary>
    StartFailed,

    /// <summary>
    /// The frame pool could not be rebuilt after a size or display-mode change.
    /// </summary>
    FramePoolRecreationFailed,

    /// <summary>
    /// A capture operation was cancelled while the session was live.
    /// </summary>
    OperationCanceled,

    /// <summary>
    /// The capture source stopped for good (the watchdog gave up on it).
    /// </summary>
    SourceDied,
}
