using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.DataSync.Application;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Source of truth for upload hold policy, shared by the scheduled background
/// drains and the manual "upload now" path.
/// </summary>
public interface IUploadPacer
{
    /// <summary>
    /// Snapshot of the hold state; RefreshAsync updates it from current conditions.
    /// </summary>
    UploadAllowance Current { get; }

    Task RefreshAsync(CancellationToken ct);

    /// <summary>
    /// An explicit "upload now" for the current match loads the durable lane and
    /// releases that lane's automatic hold, then waits for the queue to drain — the
    /// per-entry path already bypasses the hold. Returns false when there is nothing
    /// to load.
    /// </summary>
    Task<bool> OverrideHoldForCurrentMatchAsync(CancellationToken ct);
}
