/*
 * Per-weapon fight, kill and death counts, with nullable AccuracyPct and AvgTtkMs.
 */
namespace VelveNo.Models.DTO.Coaching;

public class WeaponBreakdownDto
{
    public string Weapon { get; set; } = string.Empty;
    public string? WeaponClass { get; set; }
    public int Fights { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public double? AccuracyPct { get; set; }
    public int? AvgTtkMs { get; set; }
}
