using System.Threading;

using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Remembers the most recent piece of work that could not run because the local database gate was closed, and re-runs it once the gate
/// reaches <see cref="DatabaseGateState.Ready"/>. Only the latest item is held; earlier deferred items are replaced.
///
/// <para>It attaches to the gate's StateChanged on construction and consumes the pending item only when Ready is observed, so whichever
/// order a deferral and the Ready transition run in, the item is replayed once.</para>
/// </summary>
public sealed class DatabaseReadyReplay<T> : IDisposable
    where T : class
{
    private readonly IDatabaseGate _gate;
    private readonly Func<T, Task> _replay;
    private readonly ILogger _logger;
    /// <summary>
    /// Written with Volatile and Interlocked so that Defer and the gate event can race without
    /// losing or double-taking an item.
    /// </summary>
    private T? _pending;
    private bool _disposed;

    public DatabaseReadyReplay(IDatabaseGate gate, Func<T, Task> replay, ILogger logger)
    {
        _gate = gate ?? throw new ArgumentNullException(nameof(gate));
        _replay = replay ?? throw new ArgumentNullException(nameof(replay));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _gate.StateChanged += OnGateStateChanged;
    }

    /// <summary>
    /// Records work that was skipped because the gate was not Ready. If the gate has already reached Ready (it can flip between the caller's
    /// check and this call) the item is replayed at once rather than stranded.
    /// </summary>
    public void Defer(T item)
    {
        Volatile.Write(ref _pending, item);
        // Rechecks the gate straight after storing, which covers a Ready transition that fired
        // before the item existed.
        OnGateStateChanged();
    }

    /// <summary>Drops anything deferred.</summary>
    public void Clear() => Interlocked.Exchange(ref _pending, null);

    private void OnGateStateChanged()
    {
        if (_disposed || _gate.Snapshot.State != DatabaseGateState.Ready)
        {
            return;
        }

        // The atomic take means that when Defer and StateChanged run together, only one of them
        // gets the item and replays it.
        var item = Interlocked.Exchange(ref _pending, null);
        if (item is null)
        {
            return;
        }

        // Run off the gate's event and off the caller's thread so the replay never blocks either.
        _ = Task.Run(async () =>
        {
            try
            {
                _logger.LogInformation("Local database is open - replaying the {Work} skipped while it was unavailable", typeof(T).Name);
                await _replay(item);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Replaying the {Work} skipped while the local database was unavailable failed", typeof(T).Name);
            }
        });
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // After Dispose the instance stays subscribed to nothing, and later Defer calls only store
        // the item.
        _gate.StateChanged -= OnGateStateChanged;
    }
}
