using VelveNo.Core.Features.Coaching;
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

/// <summary>
/// Goals are read under a row lock, so reads and writes must share one transaction.
/// </summary>
public interface IGoalRepository
{
    /// <summary>
    /// A player's active goals for a game, oldest-first. The implementation takes <c>FOR UPDATE</c>,
    /// so callers must read inside a transaction and call <see cref="UpsertOutcomesAsync"/> in the
    /// same one.
    /// </summary>
    Task<IReadOnlyList<Goal>> GetActiveGoalsAsync(int userId, string game);

    /// <summary>
    /// Must run in the same transaction as GetActiveGoalsAsync, which holds the locks.
    /// </summary>
    Task UpsertOutcomesAsync(IReadOnlyCollection<GoalOutcome> outcomes);

    /// <summary>
    /// Returns the outcomes recorded for a single match.
    /// </summary>
    Task<IReadOnlyList<GoalOutcome>> GetOutcomesByMatchIdAsync(int matchId);

    /// <summary>Marks active goals whose metric the <i>current</i> config no longer promises, and
    /// returns their ids so the caller can note it — silently vanishing goals are confusing in
    /// exactly the feed they should be read from. Called inside the results transaction, after the
    /// evidence it weighed is durable.</summary>
    Task<IReadOnlyList<int>> RetireGoalsWhoseMetricLeftAsync(
        int userId,
        string game,
        Func<Goal, bool> stillAGoal,
        DateTime nowUtc);

    /// <summary>Marks active goals REACHED once the recent window has held for a streak of matches,
    /// and returns their ids (same logging rationale as retirement, which runs just before this in
    /// the same transaction).</summary>
    Task<IReadOnlyList<int>> MarkReachedGoalsAsync(
        int userId,
        string game,
        CoachingConfig config,
        DateTime nowUtc);
}
