using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;

/// <summary>
/// Port for process discovery over the curated per-game catalog. Started hosted
/// service raising lifecycle transitions via synchronous callbacks.
/// </summary>
public interface IGameProcessMonitor : IDisposable
{
    /// <summary>
    /// Raised synchronously from the monitor's poll, so a slow handler delays that scan.
    /// </summary>
    event Action<TrackedGameProcess>? ProcessStarted;
    event Action<TrackedGameProcess>? ProcessExited;

    /// <summary>
    /// Raised when a poll happens but could not enumerate processes. Distinct from
    /// "no game running"; subscribers render this state separately. Only a poll that
    /// enumerated successfully updates <see cref="LastScanAt"/> and the snapshot.
    /// </summary>
    event Action<MonitoringError>? MonitoringError;
    bool IsRunning { get; }

    /// <summary>
    /// Completion time of the most recent poll that enumerated successfully; null until
    /// one completes. A failed enumeration does not update this.
    /// </summary>
    DateTimeOffset? LastScanAt { get; }
    Task StartAsync(CancellationToken cancellationToken = default);
    void Stop();

    IReadOnlyCollection<TrackedGameProcess> GetSnapshot();

    /// <summary>
    /// The game key and the pid together identify an entry; the same pid under another game key is
    /// a different entry.
    /// </summary>
    bool IsTracked(string gameKey, int pid);

    bool TryGet(string gameKey, int pid, out TrackedGameProcess process);

    /// <summary>
    /// Requests a poll outside the regular schedule.
    /// </summary>
    void TriggerScan();
}
