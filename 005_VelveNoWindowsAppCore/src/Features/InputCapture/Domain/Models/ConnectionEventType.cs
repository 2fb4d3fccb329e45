namespace VelveNo.WindowsApp.Core.Features.InputCapture.Domain.Models;

/// <summary>
/// Type of device connection event.
/// </summary>
public enum ConnectionEventType
{
    /// <summary>
    /// Device has been continuously connected for the stability threshold.
    /// </summary>
    Connected,

    /// <summary>
    /// Device transitioned from connected to disconnected.
    /// </summary>
    Disconnected,
}
