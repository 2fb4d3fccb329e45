/*
 * Tracks one benchmark build for a game and season: its start time, optional completion time,
 * status text, error, an excluded-items JSON string and a count of monotonic adjustments.
 */
using System;

namespace VelveNo.Models.Generated;

public class BenchmarkBuildRun
{
    public int Id { get; set; }

    public string Game { get; set; } = null!;

    public string SeasonId { get; set; } = null!;

    public DateTime StartedAtUtc { get; set; }

    public DateTime? CompletedAtUtc { get; set; }

    public string? ExcludedJson { get; set; }

    public int MonotonicAdjustments { get; set; }

    public string Status { get; set; } = null!;

    public string? Error { get; set; }
}
