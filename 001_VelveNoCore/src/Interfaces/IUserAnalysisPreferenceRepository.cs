/*
 * Per-user analysis preferences keyed by user, game and lobby type id: list them for a game, fetch
 * one, upsert one, or delete one by that key.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

public interface IUserAnalysisPreferenceRepository
{
    Task<IReadOnlyList<UserAnalysisPreference>> GetByUserAndGameAsync(
        int userId,
        string game);

    Task<UserAnalysisPreference?> GetAsync(
        int userId,
        string game,
        string lobbyTypeId);

    Task UpsertAsync(
        UserAnalysisPreference preference);

    Task DeleteAsync(int userId, string game, string lobbyTypeId);
}
