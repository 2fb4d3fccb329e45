namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

/// <summary>
/// Reason a window binding loss was observed. None is sentinel.
/// </summary>
public enum WindowLossReason
{
    /// <summary>
    /// None = 0 is the no-loss sentinel, so a default value never reads as a real loss.
    /// </summary>
    None = 0,
    InvalidHandle,
    OwnershipChanged,
    Hidden,
    Cloaked,
    MinimizedProlonged,
    ProcessExited,
    MonitorStopped,
}
