using VelveNo.WindowsApp.Core.Features.Capture.Domain.Events;

namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;

/// <summary>
/// Capability interface for observing capture telemetry — stall, recovery, failed,
/// and backpressure events. Listeners treat every event the same way; distinguishing
/// transitions (clear highlight on recovery versus failed; clear on frames-flowing)
/// is the listener's concern, not this interface's.
/// </summary>
public interface ICaptureTelemetrySource
{
    /// <summary>
    /// Raised for every telemetry kind; listeners must switch on the kind themselves.
    /// </summary>
    event Action<CaptureTelemetry> Telemetry;
}
