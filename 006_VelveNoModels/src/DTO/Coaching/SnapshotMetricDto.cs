namespace VelveNo.Models.DTO.Coaching;

// Held-tier aggregate baseline: both fields null when no card met its sample floor.
public class SnapshotMetricDto
{
    public string MetricId { get; set; } = string.Empty;
    public double Value { get; set; }
    public string Direction { get; set; } = string.Empty;
    /// <summary>
    /// RankedAverage and BaselineSource are both null when no card met its sample floor; Value is
    /// still filled in.
    /// </summary>
    public double? RankedAverage { get; set; }
    public string? BaselineSource { get; set; }
    /// <summary>
    /// Nullable so a missing baseline is not shown as either provisional or final.
    /// </summary>
    public bool? Provisional { get; set; }
}
