/*
 * Holds the mutable result of validating a token: whether it is valid, the user, the purpose, the
 * failure reason and the authentication time.
 */
namespace VelveNo.Core.Features.Auth.Services;

public class OTTValidationResult
{
    public bool IsValid { get; set; }

    public int? UserId { get; set; }

    public string? Purpose { get; set; }

    public string? FailureReason { get; set; }

    public DateTimeOffset? AuthenticatedAt { get; set; }
}
