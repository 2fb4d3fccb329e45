/*
 * Deletes a user's match by guid and checks whether that match is already deleted.
 */
namespace VelveNo.Core.Interfaces.Services
{
    public interface IMatchDeletionService
    {
        Task<MatchDeleteResult> DeleteAsync(int userId, Guid matchGuid, CancellationToken cancellationToken);
        Task<bool> IsDeletedAsync(int userId, Guid matchGuid, CancellationToken cancellationToken);
    }
}
