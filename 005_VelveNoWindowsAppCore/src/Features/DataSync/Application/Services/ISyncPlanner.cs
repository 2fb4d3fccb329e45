/*
 * Declares four asynchronous planning steps: match sync overall, file uploads for one match,
 * uploads for chosen roles, and stalled uploads.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Application.Services;

public interface ISyncPlanner
{
    Task PlanMatchSyncAsync(CancellationToken ct = default);
    Task PlanFileUploadsAsync(Guid matchGuid, CancellationToken ct = default);
    Task PlanConsumerUploadsAsync(Guid matchGuid, IReadOnlyCollection<string> roles, CancellationToken ct = default);
    /// <summary>
    /// Scoped to one owner's local user ID and capped by maxEntries.
    /// </summary>
    Task<int> PlanStalledUploadsAsync(int ownerLocalUserId, int maxEntries, CancellationToken ct = default);
}
