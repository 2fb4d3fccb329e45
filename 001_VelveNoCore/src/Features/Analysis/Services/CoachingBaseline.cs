namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// One coaching-baseline cell (title × mode group): the metric aggregates plus the population's grade scores.
/// Immutable.
/// </summary>
public sealed class CoachingBaseline
{
    /// <summary>Plays the cell is built from.</summary>
    public int N { get; init; }

    /// <summary>Catalog title.</summary>
    public string Title { get; init; } = string.Empty;

    /// <summary>Coaching mode group.</summary>
    public string ModeGroup { get; init; } = string.Empty;

    /// <summary>Catalog metric id → across-player aggregate.</summary>
    public IReadOnlyDictionary<string, CoachingBaselineMetric> Metrics { get; init; } =
        new Dictionary<string, CoachingBaselineMetric>();

    /// <summary>The population's composite grade score values.</summary>
    public IReadOnlyList<double> GradeScores { get; init; } = [];
}

/// <summary>
/// One metric's across-player aggregate within a baseline cell.
/// </summary>
public sealed class CoachingBaselineMetric
{
    /// <summary>Population median.</summary>
    public double Median { get; init; }

    /// <summary>Median absolute deviation of the plays from the median.</summary>
    public double Mad { get; init; }

    /// <summary>Number of plays the aggregate covers.</summary>
    public int N { get; init; }
}
