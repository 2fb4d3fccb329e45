using Microsoft.EntityFrameworkCore;
using VelveNo.WindowsApp.Core.Features.Auth.Application;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Data;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Infrastructure.Persistence;

/// <summary>
/// Resolves the sync owner for the current session from the current local user key,
/// looked up in the local database — never a remote call. The local account is
/// resolved by the key, so offline sessions match their account too.
/// </summary>
public sealed class CurrentUserSyncOwner : ISyncOwner
{
    private readonly ICurrentUserService _currentUser;
    private readonly IDbContextFactory<LocalDbContext> _dbContextFactory;
    private readonly IIdentityContext _identity;

    public CurrentUserSyncOwner(
        ICurrentUserService currentUser,
        IDbContextFactory<LocalDbContext> dbContextFactory,
        IIdentityContext identity)
    {
        _currentUser = currentUser;
        _dbContextFactory = dbContextFactory;
        _identity = identity;
    }

    public async Task<SyncOwner?> GetCurrentAsync(CancellationToken ct = default)
    {
        var key = CurrentLocalUser.KeyOf(_currentUser.CurrentUser, _identity);
        // No key means no one is signed in, so there is no owner and no database query.
        if (key is null)
            return null;

        // A fresh context per call, disposed on return, keeps this usable from any thread without
        // sharing change tracking.
        await using var db = await _dbContextFactory.CreateDbContextAsync(ct);
        return await db.Users.AsNoTracking()
            .WhereKey(key)
            .Select(u => new SyncOwner(u.Id, u.UserGuid, key.IsOfflineSession, u.FirebaseUid))
            .FirstOrDefaultAsync(ct);
    }
}
