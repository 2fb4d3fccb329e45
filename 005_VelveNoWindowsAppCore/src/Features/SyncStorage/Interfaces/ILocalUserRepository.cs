/*
 * Stores LocalUser records: inserts or updates one, fetches one by Guid with a nullable result, or
 * lists them all.
 */
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;

public interface ILocalUserRepository
{
    Task AddOrUpdateAsync(LocalUser user, CancellationToken ct = default);
    Task<LocalUser?> GetAsync(Guid userGuid, CancellationToken ct = default);
    Task<IReadOnlyList<LocalUser>> GetAllAsync(CancellationToken ct = default);
}
