namespace VelveNo.Core.Features.Shares;

/// <summary>
/// Render jobs are created one per share, so enqueueing twice for the same share creates no second
/// rendition.
/// </summary>
public interface IShareRenderEnqueueService
{
    /// <summary>
    /// Enqueues an AwaitingSource render job for one share URL.
    /// Returns the job id, or null when the share already has a rendition row.
    /// </summary>
    Task<Guid?> TryEnqueueAsync(int shareId, CancellationToken ct);

    /// <summary>Enqueues AwaitingSource jobs for a match's not-yet-rendered share URLs.</summary>
    Task<int> EnqueueAwaitingSourceAsync(int matchId, CancellationToken ct);
}
