/*
 * Reads a match's metrics and replaces the whole metric set for a match in one call.
 */
using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

public interface IMatchMetricRepository
{
    Task<IReadOnlyList<MatchMetric>> GetByMatchIdAsync(int matchId);
    Task ReplaceForMatchAsync(int matchId, IReadOnlyCollection<MatchMetric> metrics);
}
