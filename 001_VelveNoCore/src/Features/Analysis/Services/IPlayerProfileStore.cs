/*
 * Stores a user's per-game profile from a JSON element and reports the outcome as Stored,
 * Unchanged or Rejected. Also resolves a blob name for a job by user and game, and deletes every
 * stored profile for a user, returning a count.
 */
using System.Text.Json;

namespace VelveNo.Core.Features.Analysis.Services;

public interface IPlayerProfileStore
{
    Task<PlayerProfileStoreOutcome> StoreFromResultsAsync(
        int userId,
        string game,
        JsonElement profile,
        CancellationToken cancellationToken);

    Task<string> GetBlobNameForJobAsync(
        int userId,
        string game,
        CancellationToken cancellationToken);

    Task<int> DeleteAllForUserAsync(
        int userId,
        CancellationToken cancellationToken);
}

public enum PlayerProfileStoreOutcome
{
    Stored,
    Unchanged,
    Rejected
}
