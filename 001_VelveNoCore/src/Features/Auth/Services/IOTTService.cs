/*
 * Issues a string ticket per user, authentication time and purpose, defaulting to "sso"; the
 * ticket is later validated and consumed.
 */
namespace VelveNo.Core.Features.Auth.Services;

public interface IOTTService
{
    Task<string> GenerateOTTAsync(int userId, DateTimeOffset authenticatedAt, string purpose = "sso");

    Task<OTTValidationResult> ValidateAndConsumeAsync(string ticket);

    Task CleanupExpiredAsync();
}
