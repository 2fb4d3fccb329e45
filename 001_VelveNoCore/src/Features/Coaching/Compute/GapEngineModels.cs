/*
 * Immutable records carry per-match metric snapshots and one input bundle that holds matches,
 * configuration, rank and benchmark cells, plus optional extras that default to null.
 */
using VelveNo.Core.Features.Coaching;

namespace VelveNo.Core.Features.Coaching.Compute;

public sealed record SnapshotMetric(string MetricId, double Value, double? RankedAverage, string Direction)
{
    /// <summary>
    /// These are init-only and nullable, so positional construction leaves them null unless they
    /// are set with an object initializer or a with expression.
    /// </summary>
    public string? BaselineSource { get; init; }
    public bool? Provisional       { get; init; }
}

public sealed record MatchSnapshot(Guid MatchGuid, DateTime PlayedAtUtc, string LobbyType,
    IReadOnlyList<SnapshotMetric> Metrics);

/// <summary>
/// Each optional parameter defaults to null except SparklinePoints, which is 12 when omitted.
/// </summary>
public sealed record GapEngineInput(
    IReadOnlyList<MatchLite> Matches, string LobbyScope,
    CoachingConfig Config, RankProgress Rank,
    IReadOnlyList<BenchmarkCell> Cells,
    IReadOnlyList<GoalOutcomeLite>? GoalOutcomes = null,
    IReadOnlyDictionary<string, double>? PlaybookTargets = null,
    IReadOnlyDictionary<string, double>? ProBaselines = null,
    int SparklinePoints = 12,
    MetricCutoffs? Cutoffs = null,
    string? AssignedTierId = null,
    IReadOnlyList<BenchmarkCell>? FallbackCells = null,
    string? Game = null,
    IReadOnlyDictionary<string, double>? PeerStartingTargets = null,
    IReadOnlyDictionary<string, PeerPlacementModel>? PeerModels = null);
