/*
 * Input and result records for a benchmark build, carrying rows, bands, metrics and rules in and
 * cells out.
 */
namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// The four trailing parameters are optional: omitted ones are null, and AllowMockCohort is false.
/// </summary>
public sealed record BenchmarkBuildInput(
    string Game,
    string SeasonId,
    IReadOnlyList<BenchmarkInputRow> Rows,
    IReadOnlyList<BandConfig> Bands,
    IReadOnlyList<MetricDefinition> Metrics,
    CoachingRules Rules,
    IReadOnlyList<BenchmarkCell>? PriorSeasonCells = null,
    IReadOnlyList<TierConfig>? Tiers = null,
    MetricCutoffs? Cutoffs = null,
    bool AllowMockCohort = false);

public sealed record BenchmarkBuildResult(
    IReadOnlyList<BenchmarkCell> Cells,
    IReadOnlyDictionary<string, int> Excluded,
    int MonotonicAdjustments);
