namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Interface for authentication status checking
/// </summary>
public interface IAuthGate
{
    /// <summary>
    /// Sets the authentication status and user information
    /// </summary>
    void SetAuthStatus(bool isAuthenticated, string? userId = null, string? token = null);

    /// <summary>
    /// Gets whether authentication is valid
    /// </summary>
    bool IsAuthenticated { get; }

    /// <summary>
    /// Gets the current user ID
    /// </summary>
    string? UserId { get; }

    /// <summary>
    /// Gets the current user token
    /// </summary>
    string? Token { get; }
}
