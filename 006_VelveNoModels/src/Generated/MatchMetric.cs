/*
 * Stores one computed metric value for a match, with optional confidence and sample count, tagged
 * by pipeline version and computation time.
 */
using System;

namespace VelveNo.Models.Generated;

public class MatchMetric
{
    public int Id { get; set; }

    public int MatchId { get; set; }

    public string MetricId { get; set; } = null!;

    public double Value { get; set; }

    public double? Confidence { get; set; }

    public int? N { get; set; }

    public string PipelineVersion { get; set; } = null!;

    public DateTime ComputedAtUtc { get; set; }

    public virtual Match Match { get; set; } = null!;
}
