/*
 * Holds a signed-in user's identity and tokens, with expiry checks driven by an injected clock.
 * Create takes the authentication time from the clock and wraps the token strings. UpdateTokens
 * replaces the tokens and expiry and marks the entity as modified. IsTokenExpired and
 * ShouldRefreshToken compare the clock's current time against TokenExpiresAtUtc.
 */
using System;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Kernel;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;

/// <summary>
/// Represents an authenticated user with valid tokens
/// </summary>
public sealed class AuthenticatedUser : Entity, IAggregateRoot
{
    public string UserId { get; private set; }
    public string Username { get; private set; }
    public string Email { get; private set; }
    public AuthToken AccessToken { get; private set; }
    public AuthToken? RefreshToken { get; private set; }
    public DateTimeOffset AuthenticatedAtUtc { get; private set; }
    public DateTimeOffset TokenExpiresAtUtc { get; private set; }

    /// <summary>
    /// The authentication time is also passed to the base Entity constructor. A null refresh token
    /// is allowed, but any other null reference argument throws ArgumentNullException.
    /// </summary>
    private AuthenticatedUser(
        string userId,
        string username,
        string email,
        AuthToken accessToken,
        AuthToken? refreshToken,
        DateTimeOffset authenticatedAtUtc,
        DateTimeOffset tokenExpiresAtUtc)
        : base(authenticatedAtUtc)
    {
        UserId = userId ?? throw new ArgumentNullException(nameof(userId));
        Username = username ?? throw new ArgumentNullException(nameof(username));
        Email = email ?? throw new ArgumentNullException(nameof(email));
        AccessToken = accessToken ?? throw new ArgumentNullException(nameof(accessToken));
        RefreshToken = refreshToken;
        AuthenticatedAtUtc = authenticatedAtUtc;
        TokenExpiresAtUtc = tokenExpiresAtUtc;
    }

    public static AuthenticatedUser Create(
        string userId,
        string username,
        string email,
        string accessToken,
        string? refreshToken,
        DateTimeOffset expiresAtUtc,
        IClock clock)
    {
        // The caller supplies the expiry, while the authentication time always comes from the
        // clock. A blank access token, or a refresh token that is not null but blank, throws in
        // AuthToken.Create.
        var now = clock.UtcNow;
        return new AuthenticatedUser(
            userId,
            username,
            email,
            AuthToken.Create(accessToken),
            refreshToken != null ? AuthToken.Create(refreshToken) : null,
            now,
            expiresAtUtc);
    }

    public void UpdateTokens(
        AuthToken newAccessToken,
        AuthToken? newRefreshToken,
        DateTimeOffset newExpiresAtUtc,
        IClock clock)
    {
        AccessToken = newAccessToken ?? throw new ArgumentNullException(nameof(newAccessToken));
        // Passing null clears any existing refresh token instead of keeping it.
        RefreshToken = newRefreshToken;
        TokenExpiresAtUtc = newExpiresAtUtc;
        MarkAsModified(clock.UtcNow);
    }

    /// <summary>
    /// The comparison includes the boundary, so at exactly TokenExpiresAtUtc the token already
    /// counts as expired.
    /// </summary>
    public bool IsTokenExpired(IClock clock) => clock.UtcNow >= TokenExpiresAtUtc;

    /// <summary>
    /// Checks if token should be proactively refreshed
    /// </summary>
    public bool ShouldRefreshToken(IClock clock, int leadTimeSeconds = 120)
    {
        // With an expiry of 12:00:00 and the default 120 seconds, this returns true from 11:58:00
        // onward. A lead time of zero behaves the same as IsTokenExpired.
        return clock.UtcNow.AddSeconds(leadTimeSeconds) >= TokenExpiresAtUtc;
    }
}
