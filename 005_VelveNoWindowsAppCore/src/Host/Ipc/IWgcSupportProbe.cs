namespace VelveNo.WindowsApp.Core.Host.Ipc;

/// <summary>
/// Seam over WGC / DWM capture availability so the gate is testable without real
/// displays or a console session. The real implementation composes four preconditions.
/// </summary>
public interface IWgcSupportProbe
{
    /// <summary>
    /// Returns false when any of the capture preconditions fails.
    /// </summary>
    bool IsSupported();
}
