/*
 * Looks up coaching config per game, with a non-throwing TryGet beside Get, and checks or finds
 * metric definitions by id.
 */
namespace VelveNo.Core.Features.Coaching;

public interface ICoachingConfigProvider
{
    IReadOnlyList<string> ConfigIds { get; }

    bool TryGet(string game, out CoachingConfig config);

    CoachingConfig Get(string game);

    bool IsKnownMetric(string game, string metricId);

    MetricDefinition FindMetric(string game, string metricId);
}
