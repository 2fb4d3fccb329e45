namespace VelveNo.WindowsApp.Core.Features.InputCapture.Infrastructure;

/// <summary>
/// Seam for the Win32 calls the device manager uses to gate capture to the target game's own window
/// (GetForegroundWindow + GetWindowThreadProcessId). Concrete impl is
/// Win32ForegroundWindowProbe.Instance in the platform layer; tests substitute a fake.
/// </summary>
public interface IForegroundWindowProbe
{
    /// <summary>
    /// Returns the current foreground window handle, or <see cref="nint.Zero"/> if none.
    /// </summary>
    nint GetForegroundWindow();

    /// <summary>
    /// Returns the process id owning <paramref name="hwnd"/>, or <c>0</c> if the handle is
    /// invalid/zero or the owning process cannot be resolved.
    /// </summary>
    uint GetWindowProcessId(nint hwnd);
}
