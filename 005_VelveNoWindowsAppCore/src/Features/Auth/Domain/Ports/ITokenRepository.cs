using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;

/// <summary>
/// Repository interface for authentication token persistence.
/// </summary>
public interface ITokenRepository
{
    /// <summary>
    /// Stores authentication credentials for the given user.
    /// </summary>
    /// <param name="user">The authenticated user whose interactive credentials are being stored.</param>
    /// <param name="cancellationToken">Token to cancel the store operation.</param>
    Task<Result> StoreUserAsync(AuthenticatedUser user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the current authenticated user by joining with the profile cache.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the fetch operation.</param>
    Task<Result<AuthenticatedUser?>> GetCurrentUserAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears all stored credentials and profile cached data.
    /// </summary>
    /// <param name="cancellationToken">Token to cancel the clear operation.</param>
    Task<Result> ClearUserAsync(CancellationToken cancellationToken = default);
}
