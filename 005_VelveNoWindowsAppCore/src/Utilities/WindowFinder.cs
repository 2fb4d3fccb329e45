using System.Diagnostics;
using System.Runtime.InteropServices;

namespace VelveNo.WindowsApp.Core.Utilities;

/// <summary>
/// Win32 window-discovery helpers for capture targeting.
///
/// `FindTopLevelWindowForProcess` enumerates visible top-level windows belonging
/// to a given process id and returns the handle of the one with the largest
/// window area (including its frame and title bar). This is an alternative to
/// `Process.MainWindowHandle`, which may return a different window than the
/// main visible one. If a process has multiple visible windows, the one with
/// the largest area is picked.
/// </summary>
public static class WindowFinder
{
    [DllImport("user32.dll")]
    private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

    [DllImport("user32.dll")]
    private static extern bool IsWindowVisible(IntPtr hWnd);

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }

    /// <summary>
    /// Returns the handle of the visible top-level window owned by
    /// <paramref name="processId"/> with the largest area, or
    /// <see cref="IntPtr.Zero"/> if none found.
    /// </summary>
    public static IntPtr FindTopLevelWindowForProcess(int processId)
    {
        IntPtr bestWindow = IntPtr.Zero;
        int bestSize = 0;

        // The callback always returns true so enumeration visits every top-level window; returning
        // false would stop it early.
        EnumWindows((hWnd, _) =>
        {
            // The return value is ignored; a failed lookup leaves a pid that is skipped unless it
            // equals processId.
            GetWindowThreadProcessId(hWnd, out uint pid);
            if (pid != processId) return true;
            if (!IsWindowVisible(hWnd)) return true;
            if (!GetWindowRect(hWnd, out RECT rect)) return true;

            int w = rect.right - rect.left;
            int h = rect.bottom - rect.top;
            // Window rect, so the frame and title bar count toward the area.
            int area = w * h;
            // Strict comparison: ties keep the first window found, and zero-area windows never
            // win, so a process with only empty windows gets IntPtr.Zero.
            if (area <= bestSize) return true;

            bestSize = area;
            bestWindow = hWnd;
            return true;
        }, IntPtr.Zero);

        return bestWindow;
    }
}
