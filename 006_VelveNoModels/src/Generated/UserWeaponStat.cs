/*
 * Per user, game and weapon totals of matches, kills, deaths, and bullets fired and hit, with
 * accuracy percent and an optional average reaction time.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class UserWeaponStat
{
    public int UserId { get; set; }

    public string Game { get; set; } = null!;

    public string Weapon { get; set; } = null!;

    public int MatchesUsed { get; set; }

    public int Kills { get; set; }

    public int Deaths { get; set; }

    public int BulletsFired { get; set; }

    public int BulletsHit { get; set; }

    public decimal AccuracyPct { get; set; }

    public int? AvgReactionMs { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
