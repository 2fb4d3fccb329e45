using System.Security.Claims;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;

/// <summary>
/// Validator for authentication tokens.
/// </summary>
public interface ITokenValidator
{
    /// <summary>
    /// Validates a JWT token and returns the claims principal.
    /// </summary>
    /// <param name="token">JWT token to validate.</param>
    Task<ClaimsPrincipal> ValidateTokenAsync(string token);

    /// <summary>
    /// Extracts basic user information from validated claims.
    /// </summary>
    /// <param name="principal">Claims principal from validated token.</param>
    (string? Username, string? Email, string? Uid) ExtractUserInfo(ClaimsPrincipal? principal);
}
