/*
 * Holds one benchmark cell: percentiles, mean and sample counts for a metric per season, cohort
 * band, lobby type and map, with provisional, smoothed and seeding markers.
 */
namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One row of the coaching benchmark table. Immutable, value-like.
/// </summary>
public sealed record BenchmarkCell(
    string Game,
    string SeasonId,
    string MetricId,
    string CohortBandId,
    string LobbyType,
    string MapName,
    int N,
    int NPlayers,
    double P10,
    double P25,
    double P50,
    double P75,
    double P90,
    double Mean,
    bool Provisional,
    bool Smoothed,
    string SeededFromSeason)
{
    /// <summary>
    /// Stays "band" unless an object initializer sets it.
    /// </summary>
    public string CohortLevel { get; init; } = "band";
    public string ModeGroup { get; init; }
    public int NCorpus { get; init; }
    public int NCorpusPlayers { get; init; }
}
