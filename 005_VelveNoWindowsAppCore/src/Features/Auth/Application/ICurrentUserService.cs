using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.Auth.Application;

/// <summary>
/// Service for retrieving the current authenticated user.
/// </summary>
public interface ICurrentUserService
{
    /// <summary>
    /// Gets the current authenticated user, or null if not authenticated.
    /// </summary>
    AuthenticatedUser? CurrentUser { get; }

    /// <summary>
    /// Checks if there is any authenticated user (even if expired).
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Gets the access token for API calls.
    /// </summary>
    Task<Result<string>> GetAccessTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Event raised when user changes.
    /// </summary>
    event EventHandler<UserChangedEventArgs>? UserChanged;
}
