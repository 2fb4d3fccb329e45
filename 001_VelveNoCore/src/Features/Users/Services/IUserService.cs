/*
 * Lookups by id, GUID, email or Firebase UID may yield null. Creation, update, get-or-create and
 * the Stripe customer update return a User, and get-or-create takes the Firebase UID as optional.
 * Deletion reports its result as a bool.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Features.Users.Services;

public interface IUserService
{
    Task<User?> GetUserByIdAsync(int userId);
    Task<User?> GetByGuidAsync(Guid userGuid);
    Task<User?> GetUserByEmailAsync(string email);
    Task<User?> GetUserByFirebaseUidAsync(string firebaseUid);
    Task<User> CreateUserAsync(string email, string userName, string firebaseUid);
    Task<User> UpdateUserAsync(int userId, string userName);
    Task<bool> DeleteUserAsync(int userId);
    Task<User> GetOrCreateUserAsync(string email, string userName, string? firebaseUid = null);
    Task<User> UpdateStripeCustomerIdAsync(int userId, string stripeCustomerId);
}
