/*
 * Produces a password-reset link string for the given email address.
 */
namespace VelveNo.Core.Interfaces.Services
{
    public interface IPasswordResetLinkGenerator
    {
        Task<string> GenerateAsync(string email, CancellationToken cancellationToken = default);
    }
}
