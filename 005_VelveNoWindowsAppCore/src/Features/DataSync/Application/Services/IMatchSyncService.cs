using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

/// <summary>
/// Orchestrates sync between local SQLite and cloud storage.
/// </summary>
public interface IMatchSyncService
{
    /// <summary>
    /// Targets one match; SyncAllPendingAsync covers the rest of the queue.
    /// </summary>
    Task SyncMatchAsync(Guid matchGuid, CancellationToken ct = default);
    Task SyncAllPendingAsync(CancellationToken ct = default);
    /// <summary>
    /// A null since leaves the starting point to the implementation.
    /// </summary>
    Task PullFromCloudAsync(DateTime? since = null, CancellationToken ct = default);
}
