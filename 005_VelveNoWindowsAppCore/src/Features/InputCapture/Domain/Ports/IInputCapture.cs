using VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;
using VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Ports;

/// <summary>
/// Captures a window's foreground-gated controller input (XInput polling over a Raw Input device
/// cache), publishing events via an internal stream; reads via ReadAllAsync (consumer-side strictly
/// after StopAsync, per the channel's consumer contract). Holds no knowledge of any game; events carry
/// the raw button state, device connection transitions, and polling metadata.
/// </summary>
public interface IInputCapture : IAsyncDisposable
{
    /// <summary>
    /// Starts capture: begins device/foreground monitoring and event publishing to an internal stream
    /// (foreground-attributed, driven off the window's compositor FrameArrived).
    /// When <paramref name="captureMode"/> is Auto, probes once for a controller and falls back to KBM
    /// leanly; Controller/Kbm force the respective path.
    /// </summary>
    /// <returns>The unique identifier for this input session.</returns>
    Task<InputSessionId> StartAsync(RecordingId recordingId, IntPtr targetHwnd, ISessionClock clock, InputCaptureMode captureMode, CancellationToken ct);

    /// <summary>
    /// Stops capture: flushes the serializer and completes the event stream writer.
    /// Synchronous blocking ops (timer dispose, device thread join) are wrapped in <c>Task.Run</c>.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>
    /// Iterates published events as an <c>IAsyncEnumerable</c>. Must run on a different dispatcher
    /// queue than <see cref="StartAsync"/> — the consumer must never block the producer.
    /// </summary>
    IAsyncEnumerable<InputEvent> ReadAllAsync(CancellationToken ct);

    /// <summary>
    /// Gets the detected input device type as a string (e.g., "keyboard+mouse", "controller").
    /// </summary>
    /// <returns>Device type string.</returns>
    Task<string> GetInputTypeAsync();

    /// <summary>
    /// Gets the name of the detected connected controller.
    /// </summary>
    /// <returns>Controller name string.</returns>
    Task<string> GetControllerNameAsync();
}
