using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// Data reads/writes for the benchmark builder. Multi-game + season-aware.
/// </summary>
public interface IBenchmarkRepository
{
    /// <summary>All scored matches + their users for one game.</summary>
    Task<IReadOnlyList<UserMatchLite>> GetGameMatchesAsync(string game, CancellationToken cancellationToken = default);

    /// <summary>Observed UserGameRank per user for the game.</summary>
    Task<IReadOnlyDictionary<int, UserGameRank>> GetObservedRanksAsync(string game, CancellationToken cancellationToken = default);

    /// <summary>Per user: the ending SR of the most recent ranked play before beforeUtc.</summary>
    Task<IReadOnlyDictionary<int, int>> GetLastRankedEndingSrBeforeAsync(string game, DateTime beforeUtc,
        CancellationToken cancellationToken = default);

    /// <summary>One season's stat rows for the game.</summary>
    Task<IReadOnlyList<BenchmarkStat>> GetStatsAsync(string game, string seasonId, CancellationToken cancellationToken = default);

    /// <summary>Ranked-only average stat rows for the game.</summary>
    Task<IReadOnlyList<BenchmarkStat>> GetRankedAverageStatsAsync(string game, CancellationToken cancellationToken = default);

    /// <summary>Latest stat rows from any season other than excludingSeasonId (carry-forward).</summary>
    Task<IReadOnlyList<BenchmarkStat>> GetLatestOtherSeasonStatsAsync(string game, string excludingSeasonId,
        CancellationToken cancellationToken = default);

    /// <summary>Replaces the given rows for (game, season).</summary>
    Task ReplaceStatsAsync(string game, string seasonId, IReadOnlyCollection<BenchmarkStat> stats,
        CancellationToken cancellationToken = default);

    /// <summary>The most recent completed run for (game, season), or null when none exists yet.</summary>
    Task<BenchmarkBuildRun?> GetLastCompletedRunAsync(string game, string seasonId,
        CancellationToken cancellationToken = default);

    /// <summary>Opens a run row at the start of a build attempt.</summary>
    Task<BenchmarkBuildRun> AddRunAsync(BenchmarkBuildRun run, CancellationToken cancellationToken = default);

    /// <summary>Persists a run row's final state.</summary>
    Task UpdateRunAsync(BenchmarkBuildRun run, CancellationToken cancellationToken = default);
}
