/*
 * Stores effective entitlements for each user together with the JWS token they came in. LoadAsync
 * has a nullable result because a user may have no cached entry, and ClearAsync removes that
 * user's entry.
 */
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;

public interface IEntitlementsCache
{
    Task SaveAsync(
        Guid userId,
        EffectiveEntitlements entitlements,
        String jwsToken,
        CancellationToken cancellationToken = default);

    Task<CachedEntitlements?> LoadAsync(
        Guid userId,
        CancellationToken cancellationToken = default);

    Task ClearAsync(
        Guid userId,
        CancellationToken cancellationToken = default);
}
