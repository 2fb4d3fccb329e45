using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

/// <summary>
/// Data access for <c>storage_objects</c> (0073). The row is keyed by <c>blob_name</c> and
/// carries the per-object size that billing, the full-delete ceiling, and the /storage
/// endpoint all read — stamped at committed-upload finalize, never from a preflight estimate.
/// </summary>
public interface IStorageObjectRepository : IRepository<StorageObject>
{
    /// <summary>Sum of committed bytes for the user's active (non-expired) rows.</summary>
    Task<long> GetTotalUsedBytesAsync(int userId);

    /// <summary>Active rows for a match — the live replays the slot view renders.</summary>
    Task<IEnumerable<StorageObject>> GetByMatchIdAsync(int matchId);

    /// <summary>Upsert key for the upload-request reconcile and the upload callback.</summary>
    Task<StorageObject?> GetByBlobNameAsync(string blobName);

    /// <summary>
    /// One logical (match, role) slot's row regardless of expiry status — the row a
    /// revived role reuses, so the renewal updates it in place.
    /// </summary>
    Task<StorageObject?> GetByMatchAndRoleAsync(int matchId, string role);

    /// <summary>
    /// The match's still-transient rows, ordered for the 0074 quota eviction pass:
    /// awaiting-upload orphans first (0 counted bytes), then session-only replays,
    /// largest-first so one sweep reclaims the most. Active rows never appear here —
    /// this is victim selection, which runs only over soft data.
    /// </summary>
    Task<IReadOnlyList<StorageObject>> GetTransientByMatchAsync(int matchId);

    /// <summary>
    /// Live transient rows whose <c>storage_expires_at</c> is in the past, oldest first —
    /// the expiry job's work queue.
    /// </summary>
    Task<IReadOnlyList<StorageObject>> GetExpiredTransientAsync(DateTime nowUtc, int limit);
}
