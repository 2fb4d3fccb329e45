/*
 * Records one engagement within a match. It holds a millisecond span, weapon and weapon class,
 * character or class, and kills and deaths. Its optional measurements are accuracy, reaction time,
 * time to first shot, time to kill, bullets fired and hit, headshots, enemy count, ADS and sprint
 * flags, centering score and movement aggression.
 */
namespace VelveNo.Models.Generated;

public class Engagement
{
    public long Id { get; set; }

    public int MatchId { get; set; }

    public int StartMs { get; set; }

    public int EndMs { get; set; }

    public string? Weapon { get; set; }

    public string? WeaponClass { get; set; }

    public string? CharacterOrClass { get; set; }

    public int Kills { get; set; }

    public int Deaths { get; set; }

    public decimal? AccuracyPct { get; set; }

    public string? MetadataJson { get; set; }

    public string? Outcome { get; set; }

    public int? ReactionTimeMs { get; set; }

    public int? TimeToFirstShotMs { get; set; }

    public string? MeasurementConfidence { get; set; }

    public int? TimeToKillMs { get; set; }

    public int? BulletsFired { get; set; }

    public int? BulletsHit { get; set; }

    public int? Headshots { get; set; }

    public int? EnemyCount { get; set; }

    public bool? StartedInAds { get; set; }

    public bool? EndedInAds { get; set; }

    public bool? StartedSprinting { get; set; }

    public decimal? CenteringScore { get; set; }

    public decimal? MovementAggression { get; set; }

    public virtual Match Match { get; set; } = null!;
}
