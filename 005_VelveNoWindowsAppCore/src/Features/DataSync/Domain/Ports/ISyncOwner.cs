using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Identifier for the authenticated user that owns local data.
/// </summary>
public interface ISyncOwner
{
    /// <summary>
    /// Retrieves the authenticated user's identifier, or 0 if no user is logged in.
    /// </summary>
    Task<SyncOwner> GetCurrentAsync(CancellationToken ct = default);
}
