using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;

/// <summary>
/// Port for HWND acquisition and binding validation over the set of watched PIDs.
/// Started hosted service raising transitions via synchronous callbacks.
/// </summary>
public interface IWindowMonitor : IDisposable
{
    /// <summary>
    /// Raised synchronously from the poll that bound or lost the window.
    /// </summary>
    event Action<WindowBinding>? WindowBound;
    event Action<WindowLost>? WindowInvalidated;

    /// <summary>
    /// Raised when a poll happens but the previously trusted binding could not be
    /// verified (Win32 calls erroring). Distinct from a conclusive
    /// <see cref="WindowInvalidated"/> (handle/ownership/visibility/alive check failed
    /// normally). Only a poll that completed normally updates
    /// <see cref="LastScanAt"/>.
    /// </summary>
    event Action<MonitoringError>? MonitoringError;
    bool IsRunning { get; }

    /// <summary>
    /// Completion time of the most recent poll; null until one completes. A failed Win32
    /// check does not update this.
    /// </summary>
    DateTimeOffset? LastScanAt { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    void Stop();

    /// <summary>
    /// Only watched process ids are bound to windows; Unwatch drops that pid from the set.
    /// </summary>
    void Watch(int processId);
    void Unwatch(int processId);

    void Configure(WindowMonitorOptions options);

    IReadOnlyCollection<WindowBinding> GetSnapshot();

    bool IsWatched(int processId);

    bool HasWindow(int processId);

    bool TryGetWindow(int processId, out WindowBinding binding);
}
