using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

/// <summary>
/// How the capture target's window looks from the outside. A hung process is only
/// knowable here: its capture session keeps being delivered while the UI thread is
/// blocked, so the target's own callbacks stop — the monitor must observe the window
/// or it cannot tell "genuinely static screen" from "app froze".
/// </summary>
public enum CaptureWindowActivity
{
    /// <summary>
    /// Visible and responding.
    /// </summary>
    Foreground,
    /// <summary>
    /// Visible but not the foreground window.
    /// </summary>
    Background,
    /// <summary>
    /// Minimized; captures deliver no frames, which is expected.
    /// </summary>
    Minimized,
    /// <summary>
    /// Not visible (for example minimized to the tray); no frames is expected.
    /// </summary>
    Hidden,
    /// <summary>
    /// Visible on paper but dwm composites it away (UWP apps parked by a launcher);
    /// captures deliver no frames, which is expected.
    /// </summary>
    Cloaked,
    /// <summary>
    /// The process is hung: its window answers SendMessage no longer ("Not responding").
    /// The one case where a window is readable yet the capture deliveries have stopped.
    /// </summary>
    NotResponding,
    /// <summary>
    /// The process or window no longer exists.
    /// </summary>
    Gone,
}

/// <summary>
/// The subset of the capture-manager contract the stall monitor drives: a handle-free
/// snapshot of the active capture, window classification, telemetry construction, restart
/// orchestration, and telemetry/failure reporting. Extracted so the same monitor logic
/// serves any capture manager, and so it is unit-testable against scripted fakes.
/// </summary>
/// <remarks>
/// Internal: the monitor is this namespace's implementation detail, and the manager's
/// liveness members are implemented explicitly (not publicly) — the stall monitor is the
/// only thing allowed to restart a capture.
/// </remarks>
internal interface ICaptureStallTarget
{
    /// <summary>
    /// Handle-free snapshot of the active capture engine. Captured once at the start of a healthy loop and reused for as long as <see cref="CaptureStallSnapshot.Generation"/> still identifies the live capture; no Win32 handle crosses a thread boundary this way.
    /// </summary>
    CaptureStallSnapshot Snapshot();

    /// <summary>
    /// Coarse window state captured on every check.
    /// </summary>
    CaptureWindowActivity WindowActivity();

    /// <summary>Builds a manager-owned telemetry event stamped with the given target identity and time.</summary>
    CaptureTelemetry Describe(CaptureTelemetryKind kind, DateTimeOffset at);

    /// <summary>Runs the expensive snapshot-scoped restart; stamps its own duration and reports its own telemetry.</summary>
    Task<CaptureRestartResult> RestartAsync(CancellationToken ct);

    /// <summary>Reports a telemetry event.</summary>
    void Report(CaptureTelemetry telemetry);

    /// <summary>Reports a permanent capture failure with the given human-readable message.</summary>
    void FailCapture(string message);
}
