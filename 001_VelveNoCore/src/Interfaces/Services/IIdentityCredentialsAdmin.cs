/*
 * Credential side of identity administration, keyed by the identity uid: set a password, revoke
 * sessions, change the email, find a uid by email and read whether the account is enabled,
 * disabled or missing.
 */
namespace VelveNo.Core.Interfaces.Services
{
    public enum IdentityAccountStatus
    {
        Enabled,
        Disabled,
        Missing,
    }

    public interface IIdentityCredentialsAdmin
    {
        Task SetPasswordAsync(string firebaseUid, string newPassword, CancellationToken cancellationToken);
        Task RevokeSessionsAsync(string firebaseUid, CancellationToken cancellationToken);
        /// <summary>
        /// The result is nullable, so callers must handle an email that yields no uid.
        /// </summary>
        Task<string?> FindUidByEmailAsync(string email, CancellationToken cancellationToken);
        Task UpdateEmailAsync(string firebaseUid, string email, CancellationToken cancellationToken);
        Task<IdentityAccountStatus> GetAccountStateAsync(string firebaseUid, CancellationToken cancellationToken);
    }
}
