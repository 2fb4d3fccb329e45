using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// Capability interface for reading a snapshot of the capture counters.
/// </summary>
public interface ICaptureCountersSource
{
    /// <summary>
    /// Returns a point-in-time copy; take it again to see newer counts.
    /// </summary>
    CaptureCounters Snapshot();
}
