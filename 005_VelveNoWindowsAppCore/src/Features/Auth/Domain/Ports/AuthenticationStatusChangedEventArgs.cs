using System;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;

/// <summary>
/// Event args published when API authentication status changes
/// </summary>
public class AuthenticationStatusChangedEventArgs : EventArgs
{
    /// <summary>
    /// Whether the user is currently authenticated
    /// </summary>
    public bool IsAuthenticated { get; }

    /// <summary>
    /// The authenticated user ID (if authenticated)
    /// </summary>
    public string? UserId { get; }

    /// <summary>
    /// The access token (if authenticated)
    /// </summary>
    public string? AccessToken { get; }

    /// <summary>
    /// The refresh token (if authenticated)
    /// </summary>
    public string? RefreshToken { get; }

    /// <summary>
    /// Token expiration time (if authenticated)
    /// </summary>
    public DateTimeOffset? ExpiresAtUtc { get; }

    /// <summary>
    /// API user profile id retrieved during authentication/session verification.
    /// </summary>
    public Guid? ApiUserGuid { get; }

    /// <summary>
    /// API user FirebaseUid retrieved during authentication/session verification.
    /// </summary>
    public string? ApiFirebaseUid { get; }

    /// <summary>
    /// API user name retrieved during authentication/session verification.
    /// </summary>
    public string? ApiUserName { get; }

    /// <summary>
    /// API user email retrieved during authentication/session verification.
    /// </summary>
    public string? ApiEmail { get; }

    /// <summary>
    /// API user display name retrieved during authentication/session verification.
    /// </summary>
    public string? ApiDisplayName { get; }

    /// <summary>
    /// True when user is authenticated from cached snapshot while API/network is unavailable.
    /// </summary>
    public bool IsDegraded { get; }

    /// <summary>
    /// Only isAuthenticated is required; a signed-out notice can pass just false and leave every
    /// other value null.
    /// </summary>
    public AuthenticationStatusChangedEventArgs(
        bool isAuthenticated,
        string? userId = null,
        string? accessToken = null,
        string? refreshToken = null,
        DateTimeOffset? expiresAtUtc = null,
        Guid? apiUserGuid = null,
        string? apiFirebaseUid = null,
        string? apiUserName = null,
        string? apiEmail = null,
        string? apiDisplayName = null,
        bool isDegraded = false)
    {
        IsAuthenticated = isAuthenticated;
        UserId = userId;
        // Carries the raw token strings, so any handler receives the live access and refresh
        // tokens.
        AccessToken = accessToken;
        RefreshToken = refreshToken;
        // Null whenever no expiry is known, including the signed-out case.
        ExpiresAtUtc = expiresAtUtc;
        ApiUserGuid = apiUserGuid;
        ApiFirebaseUid = apiFirebaseUid;
        ApiUserName = apiUserName;
        ApiEmail = apiEmail;
        ApiDisplayName = apiDisplayName;
        // Degraded means signed in from a cached snapshot while the API or network is unavailable,
        // so the Api values may be absent even when IsAuthenticated is true.
        IsDegraded = isDegraded;
    }
}
