/*
 * Requests a password-reset email for an address; appScheme is optional and defaults to null.
 */
namespace VelveNo.Core.Interfaces.Services
{
    public interface IPasswordResetEmailService
    {
        Task<PasswordResetRequestOutcome> RequestAsync(string email, string? appScheme = null, CancellationToken cancellationToken = default);
    }
}
