using System;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// How an attempt failed, which decides whether failure counts against the entry (P5/C7).
/// </summary>
public enum OutboxFailureKind
{
    /// <summary>A genuine failure — counts.</summary>
    Retryable,
    /// <summary>A transient outcome such as unauthorized — does not count.</summary>
    Transient,
    /// <summary>The user is logged out or there is no usable session — release, never tombstone.</summary>
    AuthRequired,
    /// <summary>The server canonically rejected the data (4xx/409); retrying the same bytes cannot succeed.</summary>
    Rejected,
    /// <summary>The caller is not the entry's owning user — the signed-in account changed under a retained row.</summary>
    AccountChanged,
}

/// <summary>
/// Durable queue of sync work; entries carry an owning local user so a retained row is never
/// processed under a different signed-in account.
/// </summary>
public interface IOutboxRepository
{
    Task EnqueueAsync(OutboxEntry entry, CancellationToken ct = default);
    /// <summary>
    /// Owner filter keeps one account's queue from draining another's; includeFileUploads lets
    /// callers leave heavy file entries out of a pass.
    /// </summary>
    Task<IReadOnlyList<OutboxEntry>> GetPendingAsync(int maxCount, bool includeFileUploads, int ownerLocalUserId, CancellationToken ct);
    /// <summary>
    /// Returns how many waiting entries of this type and correlation were replaced, so a newer plan
    /// wins over older queued work.
    /// </summary>
    Task<int> SupersedeWaitingAsync(string type, Guid correlationGuid, string note, CancellationToken ct = default);
    /// <summary>
    /// Releases <see cref="OutboxStatus.AuthBlocked"/> rows back to Pending after the user logs in.
    /// </summary>
    Task<int> ReleaseAuthBlockedAsync(CancellationToken ct = default);
    /// <summary>
    /// Only entries failed for at least failedFor are returned to the queue, capped at maxEntries
    /// per call.
    /// </summary>
    Task<int> ReplanFailedAsync(TimeSpan failedFor, int maxEntries, int ownerLocalUserId, CancellationToken ct = default);
    Task UpdateStatusAsync(Guid entryId, OutboxStatus status, string? error = null, CancellationToken ct = default);
    /// <summary>
    /// The kind decides whether the attempt counts against the entry; transient and auth outcomes
    /// are meant not to use up retries.
    /// </summary>
    Task RecordFailureAsync(Guid entryId, OutboxFailureKind kind, string error, CancellationToken ct = default);
    Task<int> PruneSucceededAsync(TimeSpan olderThan, CancellationToken ct = default);
    /// <summary>
    /// Returns false when the lease could not be renewed, which the holder should treat as having
    /// lost the entry.
    /// </summary>
    Task<bool> RenewLeaseAsync(Guid entryId, CancellationToken ct = default);
    /// <summary>Releases leases still held by processes that are no longer running.</summary>
    Task<int> ReleaseLeasesOfDeadProcessesAsync(CancellationToken ct = default);
    Task DeleteAsync(Guid entryId, CancellationToken ct = default);
    Task<int> GetPendingCountAsync(CancellationToken ct = default);
    Task<int> CountQueuedAsync(int ownerLocalUserId, CancellationToken ct = default);
    /// <summary>Files of THIS user currently writing afresh or failing to converge — upload concurrency 1 per user, never the global in-flight (P5/C5).</summary>
    Task<int> CountMatchesUploadingAsync(int ownerLocalUserId, CancellationToken ct = default);
    /// <summary>
    /// Lets planners skip enqueueing when the same type and correlation already has live work.
    /// </summary>
    Task<bool> HasActiveEntryAsync(string type, Guid correlationGuid, CancellationToken ct = default);
    Task<OutboxEntry?> GetLatestEntryAsync(string type, Guid correlationGuid, CancellationToken ct = default);
}
