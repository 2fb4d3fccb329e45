
namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One period of a single metric — the metric's value across a window of matches, the number of matches in it, and
/// the date range of those matches.
/// </summary>
public sealed record PersonalTrendPeriod(
    double Value,
    int SampleMatches,
    DateTime FirstPlayedAtUtc,
    DateTime LastPlayedAtUtc);
