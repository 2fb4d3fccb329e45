/*
 * Game ranks per user: one by game or all for a user, plus a synchronous Detach of an entity.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces
{
    public interface IUserGameRankRepository : IRepository<UserGameRank>
    {
        Task<UserGameRank?> GetAsync(int userId, string game);
        Task<IEnumerable<UserGameRank>> GetAllForUserAsync(int userId);
        void Detach(UserGameRank entity);
    }
}
