/*
 * Handles a user's web sessions: creating one from a user-agent string, listing active ones,
 * validating or revoking one by session id paired with the user id, and purging expired ones.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Features.Auth.Services;

public interface IUserSessionService
{
    Task<UserSession> CreateWebSessionAsync(int userId, string userAgent, CancellationToken ct = default);

    Task<IReadOnlyList<UserSession>> GetActiveSessionsAsync(int userId, CancellationToken ct = default);

    Task<bool> ValidateWebSessionAsync(Guid sessionId, int userId, CancellationToken ct = default);

    Task<bool> RevokeSessionAsync(Guid sessionId, int userId, CancellationToken ct = default);

    Task PurgeExpiredAsync(int userId, CancellationToken ct = default);
}
