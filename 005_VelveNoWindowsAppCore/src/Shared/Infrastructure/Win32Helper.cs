using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Shared.Infrastructure;

/// <summary>Small user32 helpers.</summary>
public static class Win32Helper
{
    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    /// <summary>
    /// The process that owns a window, or 0 for an invalid handle. Off Windows there are no window
    /// handles: the window stand-ins use the process id as the handle, so it is returned as it is.
    /// </summary>
    public static int GetProcessIdFromHwnd(nint hwnd)
    {
        if (hwnd == 0) return 0;
        if (!OperatingSystem.IsWindows()) return (int)hwnd;
        return GetWindowThreadProcessId(hwnd, out var pid) == 0 ? 0 : (int)pid;
    }
}
