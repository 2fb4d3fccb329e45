/*
 * Per-match, per-weapon counts of shots, hits and gunfights won or lost, each nullable so an
 * unrecorded value stays distinct from zero.
 */
namespace VelveNo.Models.Generated;

public partial class MatchWeaponStat
{
    public int Id { get; set; }

    public int MatchId { get; set; }

    public string Weapon { get; set; } = null!;

    public string WeaponClass { get; set; } = null!;

    public int? Shots { get; set; }

    public int? Hits { get; set; }

    public int? GunfightsWon { get; set; }

    public int? GunfightsLost { get; set; }

    public virtual Match Match { get; set; } = null!;
}
