/*
 * Holds the local database's gate state as one snapshot guarded by a lock, starting at NotReady.
 * Each of the migrating, ready and failed setters builds a new snapshot and passes it through
 * Transition, which swaps it in and raises StateChanged only when the value actually differs.
 */
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <inheritdoc />
public sealed class DatabaseGate : IDatabaseGate
{
    private static readonly EventId DbMigrationFailedEventId = new EventId(4100, "DbMigrationFailed");
    private readonly ILogger<DatabaseGate> _logger;
    private readonly object _lock = new();
    /// <summary>
    /// A value-type record, so Snapshot hands readers a copy they can inspect without holding the
    /// lock.
    /// </summary>
    private DatabaseGateSnapshot _snapshot = new DatabaseGateSnapshot(
        DatabaseGateState.NotReady, FailureCategory: null, Detail: null);

    /// <summary>
    /// Initializes a new instance of the <see cref="DatabaseGate"/> class.
    /// </summary>
    public DatabaseGate(ILogger<DatabaseGate> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <inheritdoc />
    public DatabaseGateSnapshot Snapshot
    {
        get { lock (_lock) return _snapshot; }
    }

    /// <inheritdoc />
    public event Action? StateChanged;

    /// <inheritdoc />
    public void SetMigrating()
    {
        Transition(new DatabaseGateSnapshot(DatabaseGateState.Migrating));
    }

    /// <inheritdoc />
    public void SetReady()
    {
        Transition(new DatabaseGateSnapshot(DatabaseGateState.Ready));
        _logger.LogInformation("Database gate is Ready");
    }

    /// <inheritdoc />
    public void SetFailed(
        DbFailureCategory category,
        string detail,
        IReadOnlyList<string>? applied = null,
        IReadOnlyList<string>? pending = null)
    {
        Transition(new DatabaseGateSnapshot(DatabaseGateState.Failed, category, detail));
        // Null applied or pending lists log as empty brackets, the same as empty lists.
        _logger.LogCritical(
            DbMigrationFailedEventId,
            "Local database migration failed: {Category}. Detail={Detail}. Applied=[{Applied}]. Pending=[{Pending}]",
            category,
            detail,
            applied is { } a ? string.Join(", ", a) : string.Empty,
            pending is { } p ? string.Join(", ", p) : string.Empty);
    }

    private void Transition(DatabaseGateSnapshot next)
    {
        bool changed;
        lock (_lock)
        {
            // Record-struct equality compares State, FailureCategory and Detail. A repeated
            // SetReady raises nothing, while SetFailed with a new detail does.
            changed = _snapshot != next;
            _snapshot = next;
        }

        if (changed)
        {
            // The event is raised after the lock is released, so handlers run without holding it.
            StateChanged?.Invoke();
        }
    }
}
