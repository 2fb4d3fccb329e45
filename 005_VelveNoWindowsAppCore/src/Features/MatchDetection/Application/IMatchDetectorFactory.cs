using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Creates ephemeral <see cref="IMatchDetector"/> consumers bound to one detection session,
/// late-binding the current engine + registry instances from the native host at creation time.
///
/// <para>
/// Late-binding per Session is required for hot-swap: creating the detector once at host
/// startup would keep it bound to the startup engine for the entire app lifetime and silently no-op
/// every subsequent OCR request after SwapGameAsync replaced the engine.
/// </para>
///
/// <para>
/// The factory receives only ids and an HWND and is the sole construction site that wires services
/// into a detector; imported OCR endpoint definitions are not a detection input.
/// </para>
/// </summary>
public interface IMatchDetectorFactory
{
    /// <summary>
    /// Create a detector bound to <paramref name="gameId"/> and the recorded game's foreground
    /// <paramref name="windowHandle"/>. Each call returns a fresh instance so per-session state
    /// (counters, frame buffers, sampler backpressure markers) does not leak across requests.
    /// </summary>
    IMatchDetector Create(string gameId, nint windowHandle);
}
