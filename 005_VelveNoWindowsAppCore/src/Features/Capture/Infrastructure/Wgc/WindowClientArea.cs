using System;
using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// Inset produced by <see cref="WindowClientArea.TryGetClientBox"/>, in physical
/// pixels relative to the frame's top-left corner. <c>Width</c>/<c>Height</c> are
/// the cropped size, which is what should be handed to an inference stage.
/// </summary>
public readonly record struct ClientBox(int X, int Y, int Width, int Height);

/// <summary>
/// Computes the window's client area in physical pixels so the capture manager
/// can crop each WGC frame down to it.
///
/// WGC delivers the entire window BUFFER: title bar, menu bar and window borders
/// included. Content therefore lands at different relative positions depending
/// on whether the game runs windowed or fullscreen.
///
/// While querying, the calling thread is switched to per-monitor v2 DPI
/// awareness so all the queried rects are reported in PHYSICAL pixels and no
/// DPI conversion is needed.
/// </summary>
public static class WindowClientArea
{
    private const int DWMWA_EXTENDED_FRAME_BOUNDS = 9;

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left, Top, Right, Bottom;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X, Y;
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out RECT value, int size);

    [DllImport("user32.dll")]
    private static extern bool GetClientRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref POINT point);

    // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 pseudo-handle.
    private static readonly nint DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = new(-4);

    [DllImport("user32.dll")]
    private static extern nint SetThreadDpiAwarenessContext(nint context);

    /// <summary>
    /// Returns the client area as a crop box within a frame of
    /// <paramref name="frameWidth"/> x <paramref name="frameHeight"/>, or
    /// <see langword="false"/> when no sensible crop applies -- caller should
    /// then pass the frame through unchanged.
    /// </summary>
    /// <remarks>
    /// Cropping is driven by the offset between the frame bounds and the client
    /// origin, never by comparing WGC's frame size against the client size.
    /// </remarks>
    public static bool TryGetClientBox(nint hwnd, int frameWidth, int frameHeight, out ClientBox box)
    {
        box = default;

        if (hwnd == IntPtr.Zero || frameWidth <= 0 || frameHeight <= 0)
        {
            return false;
        }

        // The switch comes before every query, so that frame bounds, client rect and origin all
        // arrive in physical pixels. Mixing scaled and physical values would offset the box.
        IntPtr previousDpiContext = SetThreadDpiAwarenessContext(DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2);

        try
        {
            // Extended frame bounds exclude the invisible resize border, so they
            // share their origin with the WGC frame.
            if (DwmGetWindowAttribute(hwnd, DWMWA_EXTENDED_FRAME_BOUNDS, out RECT frameBounds, Marshal.SizeOf<RECT>()) != 0)
            {
                return false;
            }

            if (!GetClientRect(hwnd, out RECT clientRect))
            {
                return false;
            }

            // ClientToScreen on (0, 0) gives the client origin in screen coordinates, the same
            // space as the extended frame bounds.
            POINT origin = default;
            if (!ClientToScreen(hwnd, ref origin))
            {
                return false;
            }

            return TryComputeBox(
                frameBounds.Left,
                frameBounds.Top,
                frameBounds.Right - frameBounds.Left,
                frameBounds.Bottom - frameBounds.Top,
                origin.X,
                origin.Y,
                clientRect.Right - clientRect.Left,
                clientRect.Bottom - clientRect.Top,
                frameWidth,
                frameHeight,
                out box);
        }
        catch
        {
            // No crop is the safe behaviour.
            return false;
        }
        finally
        {
            // Restore the thread's previous DPI context: the WGC pool thread is reused.
            if (previousDpiContext != IntPtr.Zero)
            {
                SetThreadDpiAwarenessContext(previousDpiContext);
            }
        }
    }

    /// <summary>
    /// Offset-based crop computation. Extracted so the geometry is testable
    /// without a live window. All quantities are in a single coordinate space.
    /// </summary>
    internal static bool TryComputeBox(
        int frameLeft, int frameTop, int frameBoundsWidth, int frameBoundsHeight,
        int clientLeft, int clientTop, int clientWidth, int clientHeight,
        int frameWidth, int frameHeight,
        out ClientBox box)
    {
        box = default;

        // The frame bounds and the WGC frame must describe the same surface;
        // if their sizes differ, refuse to crop rather than cutting rows off.
        if (frameBoundsWidth != frameWidth || frameBoundsHeight != frameHeight)
        {
            return false;
        }

        // A zero-sized client area, as when the window is minimized, has nothing to crop to.
        if (clientWidth <= 0 || clientHeight <= 0)
        {
            return false;
        }

        // Example: frame bounds at (100, 50), size 1282x751; client origin at (101, 81), size
        // 1280x720. Then x = 1, y = 31, right = 1281 and bottom = 751, so the box is (1, 31, 1280,
        // 720).
        int x = clientLeft - frameLeft;
        int y = clientTop - frameTop;
        // Right and bottom are clamped before x and y, so a negative offset narrows the box
        // instead of shifting it. With x = -8, client width 1296 and frame width 1280: right =
        // min(1288, 1280) = 1280, x becomes 0, width = 1280.
        int right = Math.Min(x + clientWidth, frameWidth);
        int bottom = Math.Min(y + clientHeight, frameHeight);

        // Clamped against the frame on all sides, so the box never leaves it.
        x = Math.Max(0, x);
        y = Math.Max(0, y);
        int width = right - x;
        int height = bottom - y;

        if (width <= 0 || height <= 0)
        {
            return false;
        }

        // A box that covers the whole frame crops nothing, so it reports false and the caller
        // passes the frame through.
        if (x == 0 && y == 0 && width == frameWidth && height == frameHeight)
        {
            return false;
        }

        box = new ClientBox(x, y, width, height);
        return true;
    }
}
