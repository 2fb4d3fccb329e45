namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// No-persistence placeholder used until <see cref="FileStorageCleanupDryRun"/> is registered
/// over it. Once marked, it counts as done only for the lifetime of this instance, so the
/// dry run is repeated after every restart.
/// </summary>
internal sealed class InMemoryStorageCleanupDryRun : IStorageCleanupDryRun
{
    /// <summary>
    /// Volatile so a MarkDone on one thread is seen by IsDone reads on other threads.
    /// </summary>
    private volatile bool _done;

    public bool IsDone => _done;

    /// <summary>
    /// The summary is discarded; only the flag is kept.
    /// </summary>
    public void MarkDone(StorageCleanupDryRunSummary summary) => _done = true;
}
