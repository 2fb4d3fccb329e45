/*
 * Immutable record holding two independent sync flags, one for metadata and one for files. The
 * Mark methods return updated copies through with-expressions. NeedsSync stays true until both
 * flags are set, in either order.
 */
namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Models;

public sealed record CloudSyncState
{
    public int? ServerId { get; init; }
    public bool IsMetadataSynced { get; init; }
    public bool AreFilesSynced { get; init; }
    public DateTime? LastSyncedAt { get; init; }
    public DateTime UpdatedAt { get; init; } = DateTime.UtcNow;

    public static CloudSyncState NotSynced => new()
    {
        IsMetadataSynced = false,
        AreFilesSynced = false
    };

    /// <summary>
    /// True while either flag is false, so after MarkMetadataSynced alone it still returns true.
    /// </summary>
    public bool NeedsSync => !IsMetadataSynced || !AreFilesSynced;

    public CloudSyncState MarkMetadataSynced(int serverId) => this with
    {
        ServerId = serverId,
        IsMetadataSynced = true,
        LastSyncedAt = DateTime.UtcNow,
        UpdatedAt = DateTime.UtcNow
    };

    public CloudSyncState MarkFilesSynced() => this with
    {
        AreFilesSynced = true,
        LastSyncedAt = DateTime.UtcNow,
        UpdatedAt = DateTime.UtcNow
    };
}
