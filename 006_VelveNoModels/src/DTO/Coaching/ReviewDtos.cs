/*
 * Plain data classes for a match review, with no logic. MatchReviewDto is the root: it holds the
 * header (a MatchSummaryDto from the GameStats namespace), the timeline and rail, numbers,
 * metrics, records and coach content, while the position classes nest under MatchPositionsDto.
 * Every non-nullable string starts as string.Empty, so a reader never meets null there. Nullable
 * members stay null when unset. Times are integer milliseconds; int caps them at 2,147,483,647 ms,
 * about 596 hours.
 */
namespace VelveNo.Models.DTO.Coaching;

// The review's timeline and rail items. Field for field these are the gamestats IPC messages of
// the same names; nullable members are the ones that may be unmeasured or absent.

public class MomentDto
{
    /// <summary>
    /// MomentId, MatchId, MomentType, AvailabilityKey and Label are all non-nullable and start as
    /// string.Empty, so an unset one reads as "" rather than null.
    /// </summary>
    public string MomentId { get; set; } = string.Empty;
    public string MatchId { get; set; } = string.Empty;
    public string MomentType { get; set; } = string.Empty;
    public string AvailabilityKey { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    /// <summary>
    /// PeakMs and ThumbnailMs are nullable, unlike StartMs and EndMs, so a moment with no peak
    /// reads null and is not confused with a peak at 0 ms.
    /// </summary>
    public int? PeakMs { get; set; }
    public int? ThumbnailMs { get; set; }
    public double? Score { get; set; }
    public int? Round { get; set; }
    public int? Versus { get; set; }
}

public class FightDto
{
    /// <summary>
    /// EngagementId, StartMs, EndMs and Outcome are the only non-nullable members; every
    /// measurement after them is nullable, so an unmeasured stat stays null instead of reading as
    /// 0.
    /// </summary>
    public string EngagementId { get; set; } = string.Empty;
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public string? Grade { get; set; }
    public string? Weapon { get; set; }
    public string? WeaponClass { get; set; }
    public int? ReactionMs { get; set; }
    public int? TtkMs { get; set; }
    /// <summary>
    /// AccuracyPct is carried as its own value; nothing in this class derives it from ShotsFired
    /// and ShotsHit.
    /// </summary>
    public double? AccuracyPct { get; set; }
    public int? CenteringScore { get; set; }
    public int? ShotsFired { get; set; }
    public int? ShotsHit { get; set; }
    public int? Headshots { get; set; }
    public int? DamageDealt { get; set; }
    public int? DamageReceived { get; set; }
    public int? EnemyCount { get; set; }
    /// <summary>
    /// These bool? flags have three states: true, false, and null for not measured.
    /// </summary>
    public bool? StartedSprinting { get; set; }
    public bool? StartedInAds { get; set; }
    public int? TimeToFirstShotMs { get; set; }
    public string? MeasurementConfidence { get; set; }
    /// <summary>
    /// A null MeasurementFlags and an empty list are distinct values to a consumer.
    /// </summary>
    public List<string>? MeasurementFlags { get; set; }
}

public class CoachSpanDto
{
    public string InsightId { get; set; } = string.Empty;
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    /// <summary>
    /// Severity is a free string; this class puts no limit on its values.
    /// </summary>
    public string Severity { get; set; } = string.Empty;
}

public class LivePlayWindowDto
{
    /// <summary>
    /// Only a start and end pair, with no id or label.
    /// </summary>
    public int StartMs { get; set; }
    public int EndMs { get; set; }
}

public class GradeDto
{
    /// <summary>
    /// Letter and GradeVersion always hold a string, while the verdict text, its basis and the
    /// disclosure may each be absent.
    /// </summary>
    public string Letter { get; set; } = string.Empty;
    public string? VerdictText { get; set; }
    public List<string>? VerdictBasis { get; set; }
    public string GradeVersion { get; set; } = string.Empty;
    public string? GradeDisclosure { get; set; }
}

public class GoalResultDto
{
    public int GoalId { get; set; }
    public string MetricId { get; set; } = string.Empty;
    public string SkillArea { get; set; } = string.Empty;
    public string Comparator { get; set; } = string.Empty;
    /// <summary>
    /// TargetValue is a non-nullable double while ValueThisMatch is nullable, so a goal always
    /// carries a target but this match may carry no value for it.
    /// </summary>
    public double TargetValue { get; set; }
    public string TargetProvenance { get; set; } = string.Empty;
    public string Scope { get; set; } = string.Empty;
    public double? ValueThisMatch { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public string? Reason { get; set; }
    public string? State { get; set; }
    public int? SampleCount { get; set; }
    public string? SampleNoun { get; set; }
    /// <summary>
    /// The pooled value, its counts and the minimums it is compared with are all nullable and stay
    /// null when unreported.
    /// </summary>
    public double? PooledValue { get; set; }
    public int? PoolMatches { get; set; }
    public int? PoolSamples { get; set; }
    public int? PoolMinMatches { get; set; }
    public int? PoolMinSamples { get; set; }
    public string? GoalStatus { get; set; }
    public string? ModeId { get; set; }
}

public class CoachInsightDto
{
    public string InsightId { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public string? MetricId { get; set; }
    public string SkillArea { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string TemplateText { get; set; } = string.Empty;
    public string? Provenance { get; set; }
    public string? Tone { get; set; }
    /// <summary>
    /// Spans and Annotations are nullable lists, so an insight with none may carry null or an empty
    /// list.
    /// </summary>
    public List<SpanDto>? Spans { get; set; }
    public List<AnnotationDto>? Annotations { get; set; }
}

public class AnnotationDto
{
    public string Type { get; set; } = string.Empty;
    public int TMs { get; set; }
    /// <summary>
    /// TMs is a point in time; DurationMs is null for an annotation with no length.
    /// </summary>
    public int? DurationMs { get; set; }
    public string? Text { get; set; }
}

/// <summary>The player's positions on the map's minimap frame, with events, rounds and hills.</summary>
public class MatchPositionsDto
{
    public string? MapId { get; set; }
    public string? Frame { get; set; }
    /// <summary>
    /// Scale is a non-nullable int, unlike the other members here, so a missing scale reads as 0.
    /// </summary>
    public int Scale { get; set; }
    public string? PackArt { get; set; }
    public string? PackSha256 { get; set; }
    public double? Coverage { get; set; }
    public string? TacMapUrl { get; set; }
    public PositionsRankedDto? Ranked { get; set; }
    public List<PositionSampleDto>? Track { get; set; }
    public List<PositionEventDto>? Events { get; set; }
    public List<PositionRoundDto>? Rounds { get; set; }
    public List<PositionDotDto>? Dots { get; set; }
    public List<PositionDotBearingDto>? DotsBearing { get; set; }
    public PositionsVisibleAreaDto? MinimapVisible { get; set; }
    public List<PositionHillDto>? Hills { get; set; }
}

public class PositionsRankedDto
{
    public string? Map { get; set; }
    public bool Eligible { get; set; }
    public string? Mode { get; set; }
}

public class PositionSampleDto
{
    public int TMs { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// X and Y are integer positions, always set; HeadingDeg alone may be absent.
    /// </summary>
    public int? HeadingDeg { get; set; }
}

public class PositionEventDto
{
    public int TMs { get; set; }
    public string? Kind { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    /// <summary>
    /// FixDtMs is a non-nullable int, so an event without one reads as 0.
    /// </summary>
    public int FixDtMs { get; set; }
    public PositionSpotDto? Spot { get; set; }
    public PositionFacingDto? Facing { get; set; }
}

public class PositionSpotDto
{
    public string? Kind { get; set; }
    public string? Name { get; set; }
}

public class PositionFacingDto
{
    /// <summary>
    /// All four facing numbers are non-nullable; a missing Facing is expressed by the parent's
    /// null, not by zeros here.
    /// </summary>
    public int HeadingDeg { get; set; }
    public int SpreadDeg { get; set; }
    public int Samples { get; set; }
    public int FromMs { get; set; }
}

public class PositionRoundDto
{
    /// <summary>
    /// N is the round's number; Side, Planted and LiveStartMs may each be absent.
    /// </summary>
    public int N { get; set; }
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public string? Side { get; set; }
    public bool? Planted { get; set; }
    public int? LiveStartMs { get; set; }
}

public class PositionDotDto
{
    public int TMs { get; set; }
    public string? Kind { get; set; }
    /// <summary>
    /// Dots carry map X and Y, while PositionDotBearingDto carries only a bearing in degrees for
    /// the same kind of timed dot.
    /// </summary>
    public int X { get; set; }
    public int Y { get; set; }
}

public class PositionDotBearingDto
{
    public int TMs { get; set; }
    public string? Kind { get; set; }
    public int BearingDeg { get; set; }
}

/// <summary>The minimap's visible extent around the player; the arrow and scale come as a set of four.</summary>
public class PositionsVisibleAreaDto
{
    /// <summary>
    /// The four extents are non-nullable and read 0 when absent, while the slopes, arrow and scale
    /// members may be null.
    /// </summary>
    public double Ahead { get; set; }
    public double Behind { get; set; }
    public double Left { get; set; }
    public double Right { get; set; }
    public double? AheadSlope { get; set; }
    public double? BehindSlope { get; set; }
    public double? ArrowX { get; set; }
    public double? ArrowY { get; set; }
    public double? UnitsPerPxX { get; set; }
    public double? UnitsPerPxY { get; set; }
}

public class PositionHillDto
{
    public int N { get; set; }
    public string? Hill { get; set; }
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public string? NextHill { get; set; }
    /// <summary>
    /// OnSeconds and the two point counts are nullable; Stack is null for a hill with no stack
    /// data.
    /// </summary>
    public int? OnSeconds { get; set; }
    public int? PointsTeam { get; set; }
    public int? PointsEnemy { get; set; }
    public PositionHillStackDto? Stack { get; set; }
}

public class PositionHillStackDto
{
    /// <summary>
    /// KeyMs, RemainingMs and Count are always set; Share alone may be absent.
    /// </summary>
    public int KeyMs { get; set; }
    public int RemainingMs { get; set; }
    public int Count { get; set; }
    public double? Share { get; set; }
}

/// <summary>
/// The match review page: the summary header, the timeline, the rail and the numbers.
/// ReviewVersion 0 marks a review built from local data only, with no server content.
/// </summary>
public class MatchReviewDto
{
    /// <summary>
    /// The header type is fully qualified because this file imports no GameStats namespace.
    /// </summary>
    public VelveNo.Models.DTO.GameStats.MatchSummaryDto? Header { get; set; }
    public ReviewTimelineDto? Timeline { get; set; }
    public ReviewRailDto? Rail { get; set; }
    public NumbersDto? Numbers { get; set; }
    public Dictionary<string, InsightAvailabilityEntryDto>? Availability { get; set; }
    /// <summary>
    /// IsSynthetic defaults to false when unset.
    /// </summary>
    public bool IsSynthetic { get; set; }
    public string? Provider { get; set; }
    public string? PipelineVersion { get; set; }
    /// <summary>
    /// An int defaulting to 0, so a review whose ReviewVersion is never set reads as a local-only
    /// review.
    /// </summary>
    public int ReviewVersion { get; set; }
    public List<MatchMetricValueDto>? Metrics { get; set; }
    /// <summary>
    /// DegradedMetrics maps a string key to a string value; null and empty are different values.
    /// </summary>
    public Dictionary<string, string>? DegradedMetrics { get; set; }
    public ScoreboardCheckDto? ScoreboardCheck { get; set; }
    public ReviewFunFactsDto? FunFacts { get; set; }
    public MatchRecordsDto? Records { get; set; }
    public CoachReviewDto? CoachReview { get; set; }
    public CoachOverviewDto? CoachOverview { get; set; }
}

public class NumbersDto
{
    public List<WeaponBreakdownDto>? Weapons { get; set; }
}

public class MatchMetricValueDto
{
    public string? MetricId { get; set; }
    /// <summary>
    /// Value is always present, while N and Confidence are nullable and may be unreported.
    /// </summary>
    public double Value { get; set; }
    public int? N { get; set; }
    public double? Confidence { get; set; }
}

/// <summary>The player's win/loss/draw record on this match's map, mode and map+mode.</summary>
public class MatchRecordsDto
{
    public string? LobbyType { get; set; }
    public RecordLineDto? Map { get; set; }
    public RecordLineDto? Mode { get; set; }
    public RecordLineDto? MapMode { get; set; }
}

public class RecordLineDto
{
    /// <summary>
    /// The counts default to 0, so an absent line and a line with no games read alike when present.
    /// </summary>
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
}

/// <summary>The written overview of a match; Source "model" unless stated.</summary>
public class CoachOverviewDto
{
    public int V { get; set; }
    public List<CoachOverviewLineDto>? HowItWent { get; set; }
    public List<CoachOverviewLineDto>? WentWell { get; set; }
    public List<CoachOverviewLineDto>? WorkOn { get; set; }
    public List<CoachOverviewMomentDto>? MomentsToWatch { get; set; }
    /// <summary>
    /// NextMatch is a single line, while the other sections are lists.
    /// </summary>
    public CoachOverviewLineDto? NextMatch { get; set; }
    public string? Model { get; set; }
    public string? PromptVersion { get; set; }
    /// <summary>
    /// GeneratedAtUtc is nullable, and this class does not enforce that its DateTimeKind is Utc.
    /// </summary>
    public DateTime? GeneratedAtUtc { get; set; }
    public string? Source { get; set; }
}

public class CoachOverviewLineDto
{
    public string? Text { get; set; }
    /// <summary>
    /// TimeMs is nullable on a line, but non-nullable on CoachOverviewMomentDto, so every moment
    /// has a time.
    /// </summary>
    public int? TimeMs { get; set; }
    public List<CoachOverviewTimeDto>? Times { get; set; }
}

public class CoachOverviewMomentDto
{
    public string? Text { get; set; }
    public int TimeMs { get; set; }
    public List<CoachOverviewTimeDto>? Times { get; set; }
}

public class CoachOverviewTimeDto
{
    public string? Text { get; set; }
    /// <summary>
    /// Ms is the time the text points at, in milliseconds.
    /// </summary>
    public int Ms { get; set; }
}
