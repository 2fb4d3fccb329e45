/*
 * Starts and stops OCR match detection for one game window. The window's measured client size and
 * the session's current phase are handed to OcrFrameConsumer. Only the last started session id is
 * kept, and StopAsync uses it to stop the consumer once.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// The OCR match detector of one game window: starts the frame consumer on the session's frame
/// bus with the window's client size and the session's current phase, and stops it again.
/// </summary>
public sealed class OcrMatchDetector : IMatchDetector
{
    /// <summary>Used when the window size cannot be read (no window, or no user32 on this OS).</summary>
    private const int FallbackWidth = 1920;
    private const int FallbackHeight = 1080;

    private readonly ILogger<OcrMatchDetector> _logger;
    private readonly OcrFrameConsumer _frameConsumer;
    private readonly SessionDetectionCoordinator _coordinator;
    private readonly nint _windowHandle;
    private GameSessionId? _sessionId;

    public OcrMatchDetector(
        ILogger<OcrMatchDetector> logger,
        OcrFrameConsumer frameConsumer,
        SessionDetectionCoordinator coordinator,
        nint windowHandle)
    {
        _logger = logger;
        _frameConsumer = frameConsumer;
        _coordinator = coordinator;
        _windowHandle = windowHandle;
    }

    public async Task StartAsync(GameSessionId sessionId, string gameId, IFrameBus frameBus, CancellationToken cancellationToken)
    {
        var (width, height) = MeasureWindow();
        var phase = _coordinator.GetCurrentPhase(sessionId);
        _logger.LogInformation(
            "Starting OCR match detection for {GameId} session {SessionId} at {Width}x{Height} in phase {Phase}",
            gameId, sessionId, width, height, phase);
        // _sessionId is set only after the consumer has started, so if starting throws, a later
        // StopAsync does nothing.
        await _frameConsumer.StartAsync(sessionId, gameId, width, height, frameBus, phase, cancellationToken);
        _sessionId = sessionId;
    }

    public async Task StopAsync()
    {
        if (_sessionId is { } sessionId)
        {
            // Cleared before awaiting, so a second StopAsync call does not stop the same session
            // again.
            _sessionId = null;
            await _frameConsumer.StopAsync(sessionId);
        }
    }

    /// <summary>
    /// Only forgets the session; it does not stop the frame consumer.
    /// </summary>
    public void Dispose() => _sessionId = null;

    private (int Width, int Height) MeasureWindow()
    {
        try
        {
            // The client rectangle starts at 0,0, so Right 1280 and Bottom 720 give 1280x720. A
            // zero handle, a failed call or a zero-sized area falls through to the fallback
            // without a log line.
            if (_windowHandle != 0 && GetClientRect(_windowHandle, out var rect)
                && rect.Right - rect.Left > 0 && rect.Bottom - rect.Top > 0)
            {
                return (rect.Right - rect.Left, rect.Bottom - rect.Top);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            _logger.LogDebug("Window size unavailable on this system; using {Width}x{Height}", FallbackWidth, FallbackHeight);
        }

        return (FallbackWidth, FallbackHeight);
    }

    /// <summary>
    /// Sequential layout of four ints matches the Win32 RECT the call fills in.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect
    {
        public int Left, Top, Right, Bottom;
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetClientRect(nint hwnd, out Rect rect);
}
