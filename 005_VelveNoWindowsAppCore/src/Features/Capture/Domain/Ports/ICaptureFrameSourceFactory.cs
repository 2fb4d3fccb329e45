using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// Creates capture sources. Production wiring uses the singleton factory registered
/// by WindowInfrastructureModule, which builds the app-level WGC manager with its
/// stall-restart policy in one place and hands it to the product-agnostic
/// <see cref="IWgcCaptureManagerFactory"/>; integration tests register their own
/// <see cref="IRetargetableCaptureSource"/> factory with a synthetic capture.
/// </summary>
public interface ICaptureFrameSourceFactory
{
    /// <summary>
    /// Creates a source bound to the given window with the given session clock. One
    /// instance per session: <see cref="ICaptureFrameSource.StopAsync"/> permanently
    /// closes the frame bus, so a new target needs a new source, not a restart.
    /// </summary>
    ICaptureFrameSource Create(nint hwnd, int processId, string gameName, ISessionClock sessionClock);
}

/// <summary>
/// Creates the capture engine the frame source captures with.
/// </summary>
public interface IWgcCaptureManagerFactory
{
    /// <summary>
    /// Takes the raw window handle; a manager is bound to this handle and process for its whole
    /// lifetime.
    /// </summary>
    IWgcCaptureManager Create(nint hwnd, int processId);
}

/// <summary>
/// Upstream frame source that can switch the window it captures from without a
/// teardown. Implementations keep their frame bus open across a successful switch —
/// subscribers and metrics see no closure.
/// </summary>
public interface IRetargetableCaptureSource
{
    /// <summary>
    /// Switches capture to the given window. Success extends only if frames from the
    /// new window are received; failure leaves no downstream frame processable after
    /// the engine is stopped. Concurrent retargets serialize; the newest wins.
    /// </summary>
    /// <param name="hwnd">Target window handle to switch capture to.</param>
    /// <param name="ct">Cancellation token for the switch attempt.</param>
    Task<bool> RetargetAsync(nint hwnd, CancellationToken ct);
}
