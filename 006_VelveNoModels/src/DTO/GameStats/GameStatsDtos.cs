/*
 * Plain data classes for the stats pages: one match's summary, per-fight and per-weapon numbers,
 * per-map and per-mode records with recent-match references, trend points, and share-link
 * responses. They hold no logic. Non-nullable strings start as string.Empty and counts at 0, while
 * a nullable number left null means unmeasured rather than zero. MatchSummaryDto is also the type
 * MatchReviewDto.Header holds, and the map and mode records reuse StatsMatchRefDto for their last
 * matches.
 */
using VelveNo.Models.DTO.Coaching;

namespace VelveNo.Models.DTO.GameStats;

/// <summary>
/// One match as the stats pages show it. The agent reads it from the API and builds it from its
/// local database when the API has none; nullable numbers stay null when unmeasured.
/// </summary>
public class MatchSummaryDto : IGradeStatusCarrier, INeverGradedCarrier
{
    public string MatchId { get; set; } = string.Empty;
    public string MapName { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public bool IsHardcore { get; set; }
    /// <summary>
    /// DurationMs is a non-nullable int here, so an unknown duration reads as 0.
    /// </summary>
    public int DurationMs { get; set; }
    public string Result { get; set; } = string.Empty;
    /// <summary>
    /// Date is a non-nullable DateTime, so an unset one reads as DateTime.MinValue.
    /// </summary>
    public DateTime Date { get; set; }
    public string Score { get; set; } = string.Empty;
    public string? InputType { get; set; }
    public string? ThumbnailUrl { get; set; }
    public string? ModeIconUrl { get; set; }
    /// <summary>
    /// AnalysisAvailable is three-state: true, false, or null when not stated.
    /// </summary>
    public bool? AnalysisAvailable { get; set; }
    public Dictionary<string, InsightAvailabilityEntryDto>? AvailableInsights { get; set; }
    public string? AnalysisStatus { get; set; }
    public string? AnalysisErrorMessage { get; set; }
    public Dictionary<string, string>? DegradedMetrics { get; set; }
    public ScoreboardCheckDto? ScoreboardCheck { get; set; }
    public int? Kills { get; set; }
    public int? Deaths { get; set; }
    public int? Assists { get; set; }
    /// <summary>
    /// KdRatio is carried beside Kills and Deaths; nothing in this class derives it from them.
    /// </summary>
    public double? KdRatio { get; set; }
    public double? AccuracyPct { get; set; }
    public int? EngagementCount { get; set; }
    public int? AvgReactionMs { get; set; }
    /// <summary>
    /// Average and median reaction times are carried separately; neither is computed here.
    /// </summary>
    public int? MedianReactionMs { get; set; }
    public int? AvgTTKMs { get; set; }
    public int? AvgCenteringScore { get; set; }
    public string? PrimaryWeapon { get; set; }
    public string? VideoUrl { get; set; }
    public string? AudioMicUrl { get; set; }
    public string? AudioVoiceUrl { get; set; }
    public string? InputDataUrl { get; set; }
    public List<MatchFileInfo>? Files { get; set; }
    public string? LobbyType { get; set; }
    public string? PrivateMatchClass { get; set; }
    public int? StartingSR { get; set; }
    public int? EndingSR { get; set; }
    /// <summary>
    /// These three flags default to false when unset.
    /// </summary>
    public bool IsLocalOnly { get; set; }
    public bool IsDataUploaded { get; set; }
    public bool IsRecordSynced { get; set; }
    /// <summary>
    /// The grade status and the not-graded and never-graded reasons and modes are free strings that
    /// may each be null.
    /// </summary>
    public string? GradeStatus { get; set; }
    public string? NotGradedReason { get; set; }
    public string? NotGradedMode { get; set; }
    public string? NeverGradedReason { get; set; }
    public string? NeverGradedMode { get; set; }
}

public class EngagementDto
{
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public string Outcome { get; set; } = string.Empty;
    /// <summary>
    /// Unlike FightDto, the reaction time, accuracy, centering score and bullet counts are
    /// non-nullable here, so an unmeasured one reads as 0; only TimeToKillMs and the damage counts
    /// can be null.
    /// </summary>
    public int ReactionTimeMs { get; set; }
    public int? TimeToKillMs { get; set; }
    public double AccuracyPct { get; set; }
    public int CenteringScore { get; set; }
    public int BulletsFired { get; set; }
    public int BulletsHit { get; set; }
    public string Weapon { get; set; } = string.Empty;
    public int? DamageDealt { get; set; }
    public int? DamageReceived { get; set; }
}

public class WeaponStatsDto
{
    public string WeaponName { get; set; } = string.Empty;
    public string WeaponClass { get; set; } = string.Empty;
    /// <summary>
    /// UsageCount is always set, while every rate and count after it is nullable.
    /// </summary>
    public int UsageCount { get; set; }
    public double? KdRatio { get; set; }
    public int? AvgReactionMs { get; set; }
    public int? AvgTTKMs { get; set; }
    public int? Kills { get; set; }
    public int? Deaths { get; set; }
    public double? HitRatePct { get; set; }
    public int? ShotsFired { get; set; }
    public double? HeadshotRatePct { get; set; }
    public int? GunfightsWon { get; set; }
    public int? GunfightsLost { get; set; }
    /// <summary>
    /// GunfightWinRatePct is carried beside GunfightsWon and GunfightsLost, not computed from them
    /// here.
    /// </summary>
    public double? GunfightWinRatePct { get; set; }
}

/// <summary>How many fight kills and deaths carry a weapon; the percentages stay null with no fights.</summary>
public class WeaponCoverageDto
{
    /// <summary>
    /// The four counts are non-nullable and default to 0.
    /// </summary>
    public int KillsInFights { get; set; }
    public int KillsWithWeapon { get; set; }
    public int DeathsInFights { get; set; }
    public int DeathsWithWeapon { get; set; }
    public double? KillCoveragePct { get; set; }
    public double? DeathCoveragePct { get; set; }
}

/// <summary>A compact reference to one match in a map or mode record.</summary>
public class StatsMatchRefDto
{
    public string? MatchId { get; set; }
    public string? Result { get; set; }
    public string? Mode { get; set; }
    public string? MapName { get; set; }
    public string? Score { get; set; }
    /// <summary>
    /// StartedAtUtc is non-nullable, unlike the records' LastPlayedUtc, so an unset one reads as
    /// DateTime.MinValue.
    /// </summary>
    public DateTime StartedAtUtc { get; set; }
}

public class MapStatsDto
{
    public string MapName { get; set; } = string.Empty;
    public int MatchesPlayed { get; set; }
    /// <summary>
    /// WinRate is a double carried beside Wins, Losses and Draws; this class does not compute it or
    /// fix whether it is a fraction or a percentage.
    /// </summary>
    public double WinRate { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    public string? ThumbnailUrl { get; set; }
    public double? AvgKD { get; set; }
    public int? AvgReactionMs { get; set; }
    public int? AvgCenteringScore { get; set; }
    /// <summary>
    /// LastResults holds result strings, while LastMatches holds fuller references; either may be
    /// null.
    /// </summary>
    public List<string>? LastResults { get; set; }
    public DateTime? LastPlayedUtc { get; set; }
    public List<StatsMatchRefDto>? LastMatches { get; set; }
    public List<MapModeRecordDto>? ByMode { get; set; }
}

/// <summary>One mode's record on one map.</summary>
public class MapModeRecordDto
{
    /// <summary>
    /// Mode is nullable here, unlike ModeStatsDto.Mode, which starts as string.Empty.
    /// </summary>
    public string? Mode { get; set; }
    public int MatchesPlayed { get; set; }
    public double WinRate { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    public double? AvgKD { get; set; }
    public List<string>? LastResults { get; set; }
    public List<StatsMatchRefDto>? LastMatches { get; set; }
    public DateTime? LastPlayedUtc { get; set; }
}

public class ModeStatsDto
{
    public string Mode { get; set; } = string.Empty;
    public int MatchesPlayed { get; set; }
    public double WinRate { get; set; }
    public string? IconUrl { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    public double? AvgKD { get; set; }
    public double? AvgAccuracyPct { get; set; }
    public int? AvgReactionMs { get; set; }
    public int? TotalEngagements { get; set; }
    public List<string>? LastResults { get; set; }
    public DateTime? LastPlayedUtc { get; set; }
    public List<StatsMatchRefDto>? LastMatches { get; set; }
}

/// <summary>One day of the trends chart; a value stays null on a day with no reading.</summary>
public class TrendDataPointDto
{
    /// <summary>
    /// Date is always set; each metric after it is nullable.
    /// </summary>
    public DateTime Date { get; set; }
    public double? KdRatio { get; set; }
    public double? AccuracyPct { get; set; }
    public int? ReactionMs { get; set; }
    public double? WinRate { get; set; }
    public int? CenteringScore { get; set; }
}

/// <summary>The count of practice private matches left out of a stats page.</summary>
public class PracticePrivateMatchesDto
{
    /// <summary>
    /// Matches is nullable, so an unreported count reads as null, not 0.
    /// </summary>
    public int? Matches { get; set; }
}

/// <summary>A share link of a match, as the API answers a share or share-info request.</summary>
public class ShareMatchResponse
{
    /// <summary>
    /// ShareToken and ShareUrl start as string.Empty, and NewlyCreated, ViewCount and
    /// SourceUploadRequired default to false or 0.
    /// </summary>
    public string ShareToken { get; set; } = string.Empty;
    public string ShareUrl { get; set; } = string.Empty;
    public bool NewlyCreated { get; set; }
    public string? RenditionStatus { get; set; }
    public int ViewCount { get; set; }
    public bool SourceUploadRequired { get; set; }
}

/// <summary>The owner's public profile page; nothing in this code base reads its members.</summary>
public class PublicProfileDto
{
}
