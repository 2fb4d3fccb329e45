/*
 * Match files keyed by match and role: list them per match, fetch one role's file, or check
 * whether it exists.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

public interface IMatchFileRepository : IRepository<MatchFile>
{
    Task<IEnumerable<MatchFile>> GetByMatchIdAsync(int matchId);
    Task<MatchFile?> GetByMatchAndRoleAsync(int matchId, string role);
    Task<bool> ExistsAsync(int matchId, string role);
}
