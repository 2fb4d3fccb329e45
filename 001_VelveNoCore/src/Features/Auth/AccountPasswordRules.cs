/*
 * Accepts a password only when it is non-null and its length is between 8 and 1024 characters
 * inclusive.
 */
namespace VelveNo.Core.Features.Auth;

public static class AccountPasswordRules
{
    public const int MinLength = 8;
    public const int MaxLength = 1024;

    public static bool IsAcceptable(string? password)
    {
        return password is not null && password.Length >= MinLength && password.Length <= MaxLength;
    }
}
