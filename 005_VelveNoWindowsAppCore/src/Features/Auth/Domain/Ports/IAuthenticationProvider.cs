using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;

/// <summary>
/// Interface for authentication operations.
/// </summary>
public interface IAuthenticationProvider
{
    /// <summary>
    /// Attempts to authenticate the user silently without user interaction.
    /// </summary>
    Task<Result<AuthenticatedUser>> TryAuthenticateSilentlyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Initiates interactive authentication that may require user interaction.
    /// </summary>
    Task<Result<AuthenticatedUser>> LoginInteractiveAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Refreshes the current access token.
    /// </summary>
    Task<Result<AuthenticatedUser>> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Signs out the current user.
    /// </summary>
    Task<Result> LogoutAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Event raised when authentication status changes.
    /// </summary>
    event EventHandler<AuthenticationStatusChangedEventArgs>? AuthenticationStatusChanged;
}
