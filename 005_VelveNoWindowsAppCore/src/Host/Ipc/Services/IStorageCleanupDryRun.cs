namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// Drives the one-per-session storage-cleanup dry run. The trigger runs after
/// the cleanup pass, but only once the <see cref="Features.Recording.Domain.Ports.IStorageQuotaMonitor"/>
/// has published a snapshot — reconcile works from that measurement, so a run
/// before it would rationalise 0GB. Non-nullable and resolved from DI: the
/// cross-graph consumer-factories lambda carries no DI scope, so it must not
/// hold the scoped service that reaches it; the implementation takes the
/// scoped dependencies per call internally. Mirrors the
/// <c>IStorageQuotaProtection</c> seam.
/// </summary>
public interface IStorageCleanupDryRun
{
    /// <summary>True once a run has completed this session.</summary>
    bool IsDone { get; }

    /// <summary>
    /// Marks the run as done for this session. The consumer calls this only when
    /// every step (setting read, reconcile, the one dry-run cleanup tick) succeeded
    /// ("each step records success or failure").
    /// </summary>
    void MarkDone(StorageCleanupDryRunSummary summary);
}
