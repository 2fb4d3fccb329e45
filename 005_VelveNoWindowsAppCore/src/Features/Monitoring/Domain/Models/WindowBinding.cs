using System;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

/// <summary>
/// Resolved top-level window for a tracked game process.
/// </summary>
/// <param name="ProcessId">PID of the owning process.</param>
/// <param name="Hwnd">Native window handle (HWND) of the window.</param>
/// <param name="PreviousHwnd">Prior HWND for this same PID, or <c>null</c> if
/// there was none.</param>
/// <param name="Bounds">Screen-space rectangle of the window.</param>
/// <param name="ClientArea">Inner client area of the window.</param>
/// <param name="IsFullscreen">True when the window is fullscreen.</param>
/// <param name="IsMinimized">True when the window is minimized.</param>
/// <param name="Dpi">DPI of the window at bind time.</param>
/// <param name="BoundAt">Wall-clock time when the binding was produced.</param>
public sealed record WindowBinding(
    int ProcessId,
    nint Hwnd,
    nint? PreviousHwnd,
    WindowRect Bounds,
    WindowRect ClientArea,
    bool IsFullscreen,
    bool IsMinimized,
    double Dpi,
    DateTimeOffset BoundAt);

/// <summary>
/// Screen-space rectangle.
/// </summary>
/// <param name="X">Left edge.</param>
/// <param name="Y">Top edge.</param>
/// <param name="Width">Horizontal extent in pixels.</param>
/// <param name="Height">Vertical extent in pixels.</param>
public sealed record WindowRect(int X, int Y, int Width, int Height)
{
    /// <summary>Pixel area of the rectangle.</summary>
    public int Area => Width * Height;
}
