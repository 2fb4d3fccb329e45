namespace VelveNo.Core.Interfaces.Services
{
    // The account-state half of the identity-admin seam: disable blocks future sign-in,
    // delete removes the identity account.
    public interface IIdentityAccountAdmin
    {
        /// <summary>
        /// Disable only blocks future sign-in; existing sessions need RevokeSessionsAsync.
        /// </summary>
        Task DisableAsync(string firebaseUid, CancellationToken cancellationToken);
        Task DeleteAsync(string firebaseUid, CancellationToken cancellationToken);
    }
}
