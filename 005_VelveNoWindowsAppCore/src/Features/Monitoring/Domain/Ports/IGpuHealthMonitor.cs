namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;

/// <summary>
/// Port for the monitor-local GPU performance counter provider, discovering
/// instances via CounterSetInstanceEnumerator, pushing Updated(GpuHealth) every
/// 750ms (configurable) and once immediately on start.
/// </summary>
public interface IGpuHealthMonitor
{
    /// <summary>
    /// Raised once on start and then about every 750 ms by default; handlers run on the publisher's
    /// push.
    /// </summary>
    event Action<GpuHealth>? Updated;
}
