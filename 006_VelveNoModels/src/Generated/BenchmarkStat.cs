/*
 * Stores percentile summaries of one metric (P10 through P90, plus the mean) for a game, season
 * and cohort. The cohort can be narrowed by band, lobby type, mode group or map. Sample counts
 * come in four forms, alongside provisional and smoothed flags and an optional seeding season.
 */
using System;

namespace VelveNo.Models.Generated;

public class BenchmarkStat
{
    public int Id { get; set; }

    public string Game { get; set; } = null!;

    public string SeasonId { get; set; } = null!;

    public string MetricId { get; set; } = null!;

    /// <summary>
    /// New instances default to the "band" cohort level, so code building any other level must set
    /// this property itself.
    /// </summary>
    public string CohortLevel { get; set; } = "band";

    public string? CohortBandId { get; set; }

    public string? LobbyType { get; set; }

    public string? ModeGroup { get; set; }

    public string? MapName { get; set; }

    public int N { get; set; }

    public int NPlayers { get; set; }

    public int NCorpus { get; set; }

    public int NCorpusPlayers { get; set; }

    public double P10 { get; set; }

    public double P25 { get; set; }

    public double P50 { get; set; }

    public double P75 { get; set; }

    public double P90 { get; set; }

    public double Mean { get; set; }

    public bool Provisional { get; set; }

    public bool Smoothed { get; set; }

    public string? SeededFromSeason { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
