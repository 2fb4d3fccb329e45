using System;

namespace VelveNo.WindowsApp.Data.Models;

/// <summary>
/// One precomputed upload-list summary row per match.
/// </summary>
public class LocalAnalysisSummary
{
    // Primary key; also the FK to LocalMatch.MatchGuid.
    public Guid MatchGuid { get; set; }
    /// <summary>
    /// Every stat is nullable, so null means the value was not computed, which is different from
    /// zero.
    /// </summary>
    public int? DurationMs { get; set; }
    public int? Kills { get; set; }
    public int? Deaths { get; set; }
    public int? Assists { get; set; }
    public decimal? AccuracyPct { get; set; }
    public string? PrimaryWeapon { get; set; }
    public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
}
