/*
 * Raw match detail rows keyed by match and provider: list them per match, fetch one, or test
 * whether one exists.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

public interface IMatchDetailRawRepository : IRepository<MatchDetailRaw>
{
    Task<IEnumerable<MatchDetailRaw>> GetByMatchIdAsync(int matchId);
    Task<MatchDetailRaw?> GetByMatchAndProviderAsync(int matchId, string provider);
    Task<bool> ExistsAsync(int matchId, string provider);
}
