/*
 * Contract for user persistence that extends the generic repository with lookups by guid, email
 * and identity uid, plus username and handle availability checks.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces
{
    public interface IUserRepository : IRepository<User>
    {
        Task<User> GetByUserGuidAsync(Guid userGuid);
        Task<User> GetByEmailAsync(string email);
        Task<User> GetByFirebaseUidAsync(string firebaseUid);
        Task<bool> IsUsernameTakenAsync(string username);
        Task<bool> IsHandleTakenAsync(string handle, int excludingUserId);
        Task<User> CreateOrUpdateAsync(User user);
    }
}
