using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// App-wide database-usability gate.
///
/// Today every downstream consumer (upload worker, startup recovery, retention,
/// telemetry, status) treats a failed database as "empty", which has been the
/// single largest source of incidents — a held segment put *no* hold on the row
/// because there was no row to update.
/// </summary>
public interface IDatabaseGate
{
    /// <summary>
    /// Read this single snapshot instead of combining separate state reads, so the state and its
    /// failure details stay consistent.
    /// </summary>
    DatabaseGateSnapshot Snapshot { get; }

    /// <summary>Fires once per actual state change (never re-fires on an unchanged state).</summary>
    event Action? StateChanged;

    /// <summary>
    /// Call before the startup migration so that recording and upload are blocked while it runs.
    /// </summary>
    void SetMigrating();
    void SetReady();
    /// <summary>
    /// applied and pending list migration names for diagnostics and may be null.
    /// </summary>
    void SetFailed(DbFailureCategory category, string detail, IReadOnlyList<string>? applied = null, IReadOnlyList<string>? pending = null);
}
