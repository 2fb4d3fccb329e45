namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Per-user serialization for quota-sensitive media mutations.
    /// </summary>
    public interface IStorageQuotaGate
    {
        /// <summary>
        /// Dispose the handle to release the per-user lock; holding it blocks that user's other
        /// quota-sensitive media changes.
        /// </summary>
        Task<IAsyncDisposable> AcquireAsync(int userId, CancellationToken cancellationToken);
    }
}
