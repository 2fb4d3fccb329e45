using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc.Adapters;

/// <summary>
/// Read-only classification of the captured window for the stall watchdog (user32 and dwmapi).
/// </summary>
public static class CaptureWindowProbe
{
    private const int DwmwaCloaked = 14;

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsIconic(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsWindowVisible(nint hwnd);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool IsHungAppWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("dwmapi.dll")]
    private static extern int DwmGetWindowAttribute(nint hwnd, int attribute, out int value, int size);

    /// <summary>
    /// The state of <paramref name="hwnd"/>, owned by <paramref name="processId"/>, as the watchdog
    /// reads it: a gone process or window first, then hung, minimized, hidden, cloaked, and finally
    /// foreground or background.
    /// </summary>
    public static CaptureWindowActivity Classify(nint hwnd, int processId)
    {
        if (processId > 0 && !ProcessAlive(processId)) return CaptureWindowActivity.Gone;
        if (hwnd == 0 || !IsWindow(hwnd)) return CaptureWindowActivity.Gone;
        if (IsHungAppWindow(hwnd)) return CaptureWindowActivity.NotResponding;
        if (IsIconic(hwnd)) return CaptureWindowActivity.Minimized;
        if (!IsWindowVisible(hwnd)) return CaptureWindowActivity.Hidden;
        if (DwmGetWindowAttribute(hwnd, DwmwaCloaked, out var cloaked, sizeof(int)) == 0 && cloaked != 0)
            return CaptureWindowActivity.Cloaked;
        return GetForegroundWindow() == hwnd ? CaptureWindowActivity.Foreground : CaptureWindowActivity.Background;
    }

    private static bool ProcessAlive(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }
}
