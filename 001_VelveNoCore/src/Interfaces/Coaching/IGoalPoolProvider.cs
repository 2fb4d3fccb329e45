using VelveNo.Core.Features.Coaching.Compute;
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// Computes goal pools on demand for the match being reviewed.
/// </summary>
public interface IGoalPoolProvider
{
    /// <summary>
    /// Pools for the given goals over the match and its metric rows, keyed by goal id.
    /// </summary>
    Task<IReadOnlyDictionary<int, GoalPoolResult>> PoolsForAsync(Match match,
        IReadOnlyCollection<MatchMetric> rows, IReadOnlyCollection<Goal> goals, CancellationToken ct = default);
}
