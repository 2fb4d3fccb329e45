/*
 * Engagement storage keyed by match id: read all, delete all, and bulk insert, on top of the
 * generic repository.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

public interface IEngagementRepository: IRepository<Engagement>
{
    Task<IEnumerable<Engagement>> GetByMatchIdAsync(int matchId);
    Task DeleteByMatchIdAsync(int matchId);
    Task BulkInsertAsync(IEnumerable<Engagement> engagements);
}
