using System;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;
using Windows.Graphics.DirectX.Direct3D11;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// Abstraction for Windows Graphics Capture to enable mocking in tests.
/// </summary>
public interface IWgcCaptureManager : IDisposable
{
    /// <summary>
    /// Gets whether capture is currently active.
    /// </summary>
    bool IsCapturing { get; }

    /// <summary>
    /// Gets the current capture width in pixels.
    /// </summary>
    int Width { get; }

    /// <summary>
    /// Gets the current capture height in pixels.
    /// </summary>
    int Height { get; }

    /// <summary>
    /// Event raised when a new frame is available.
    /// </summary>
    /// <remarks>
    /// Provides the IDirect3DSurface representing the frame and its system relative time in ticks.
    /// </remarks>
    event Action<IDirect3DSurface, long>? FrameArrived;

    /// <summary>
    /// Event raised when capture fails due to an error.
    /// </summary>
    /// <remarks>
    /// Subscribe to this event to detect capture failures such as device loss,
    /// target window closure, or access violations, and trigger recovery.
    /// </remarks>
    event Action<CaptureFailure>? CaptureFailed;

    /// <summary>
    /// Ensures the D3D11 device is initialized and ready.
    /// </summary>
    /// <param name="ct">Optional cancellation token.</param>
    /// <returns>True if the device is ready for capture; otherwise, false (e.g. if short-circuited).</returns>
    Task<bool> EnsureDeviceAsync(CancellationToken ct = default);

    /// <summary>
    /// Starts capturing frames from the specified window.
    /// </summary>
    /// <param name="hwnd">The window handle to capture.</param>
    void StartCapture(IntPtr hwnd);

    /// <summary>
    /// Starts capturing frames from the specified window asynchronously.
    /// </summary>
    /// <param name="hwnd">The window handle to capture.</param>
    /// <param name="ct">Optional cancellation token.</param>
    Task StartAsync(IntPtr hwnd, CancellationToken ct = default);

    /// <summary>
    /// Stops the current capture session and releases resources.
    /// </summary>
    void StopCapture();

    /// <summary>
    /// Sets the minimum required frames per second.
    /// </summary>
    /// <param name="framesPerSecond">Minimum required frames per second.</param>
    void SetRequiredFramesPerSecond(int framesPerSecond);

    /// <summary>
    /// Gets the minimum required frames per second.
    /// </summary>
    int RequiredFramesPerSecond { get; }

    /// <summary>
    /// Returns an immediate snapshot of the manager-level cumulative capture counters.
    /// This is cheap, lock-free, and strictly read-only.
    /// </summary>
    CaptureCounters SnapshotCounters();

    /// <summary>
    /// Waits for the first frame to be arrived with a timeout.
    /// 
    /// VALIDITY: This check is VALID because it verifies that the background capture thread 
    /// has successfully pulled the first frame from the GPU (WGC) and rendered it.
    /// It solves the "Zombie Session" issue where the manager is started but no frames 
    /// have yet arrived, preventing a warmup pass from stalling immediately.
    /// </summary>
    /// <param name="timeout">The maximum duration to wait.</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>True if a frame arrived within the timeout; otherwise, false.</returns>
    Task<bool> WaitForFirstFrameAsync(TimeSpan timeout, CancellationToken ct = default);

    /// <summary>
    /// Gets current capture statistics and performance metrics.
    /// </summary>
    /// <returns>A snapshot of capture health including values formatted for display.</returns>
    CaptureHealthMetrics GetHealth();

    /// <summary>
    /// Gets the UTC timestamp when the capture session started.
    /// Null if capture is not active.
    /// </summary>
    DateTimeOffset? CaptureStartTimeUtc { get; }

    /// <summary>
    /// Gets the QPC (Query Performance Counter) at capture start time.
    /// Using QPC instead of DateTimeOffset.UtcNow provides a monotonic timebase
    /// that is not affected by system clock adjustments during a match.
    /// </summary>
    long? CaptureStartQpc { get; }

    /// <summary>
    /// Gets the window handle (HWND) of the current capture target.
    /// </summary>
    IntPtr TargetHwnd { get; }

    /// <summary>
    /// Gets the QPC (Query Performance Counter) timestamp of the last captured frame.
    /// Using QPC ensures the same monotonic timebase as frame timestamps used by detection and clips.
    /// </summary>
    long? LastFrameQpc { get; }
}
