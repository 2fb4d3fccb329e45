/*
 * Data shapes for rank progress, personal bests, personal trends and the public profile preview.
 * ProgressDto starts with a rank object and a bests object already created. PublicPreviewDto holds
 * each section as nullable, so an absent section stays null, and keeps PrivacyFlagsDto beside them
 * as plain booleans. PersonalTrendDto pairs a reference period and a current period with an
 * optional delta and window counts.
 */
using VelveNo.Models.DTO.GameStats;

namespace VelveNo.Models.DTO.Coaching;

public class PersonalBestsDto
{
    public string LobbyScope { get; set; } = string.Empty;
    public List<PersonalBestDto> Items { get; set; } = [];
}

public class ProgressDto
{
    public RankProgressDto Rank { get; set; } = new();
    public PersonalBestsDto PersonalBests { get; set; } = new();
}

public class PublicPreviewDto
{
    public string? Handle { get; set; }
    public string? DisplayName { get; set; }
    public string? AvatarUrl { get; set; }
    public bool IsPublicProfile { get; set; }
    public PublicProfileDto? PublicPage { get; set; }
    public RankProgressDto? Rank { get; set; }
    public PersonalBestsDto? Bests { get; set; }
    public List<ClipDto>? Clips { get; set; }
    public List<GapCardDto>? Gaps { get; set; }
    public List<GoalDto>? Goals { get; set; }
    public WorstMapModeDto? WorstMap { get; set; }
    public string? PublicUrl { get; set; }
    /// <summary>
    /// Unlike the nullable sections above, this is initialized, so the flags are present even when
    /// every section is null.
    /// </summary>
    public PrivacyFlagsDto PrivacyFlags { get; set; } = new();
}

/// <summary>
/// All flags default to false. Nothing in this class links a flag to the PublicPreviewDto section
/// that shares its name.
/// </summary>
public class PrivacyFlagsDto
{
    public bool RankJourney { get; set; }
    public bool Bests { get; set; }
    public bool Clips { get; set; }
    public bool Gaps { get; set; }
    public bool Goals { get; set; }
    public bool WorstMap { get; set; }
}

public class RankProgressDto
{
    public string Game { get; set; } = string.Empty;
    public string SeasonId { get; set; } = string.Empty;
    public string? DisplayBandId { get; set; }
    public string? EffectiveBandId { get; set; }
    public string EffectiveBandReason { get; set; } = string.Empty;
    public int? CurrentSr { get; set; }
    public List<SrPointDto> SrSeries { get; set; } = [];
    public int? PeakSr { get; set; }
    public string? NextBandId { get; set; }
    public int? ToNextBandSr { get; set; }
    public int RankedMatches { get; set; }
    /// <summary>
    /// Three-valued: null leaves the placement state unknown, separate from true and false.
    /// </summary>
    public bool? PlacementsComplete { get; set; }
    public int SettleThreshold { get; set; }
    public string? Nudge { get; set; }
}

public class SrPointDto
{
    public DateTime Date { get; set; }
    public int EndingSr { get; set; }
    public string? BandId { get; set; }
    public string MatchId { get; set; } = string.Empty;
}

public sealed class PersonalTrendDto
{
    /// <summary>
    /// Defaults to "unavailable", so a trend object that is never filled in reads as unavailable
    /// rather than empty.
    /// </summary>
    public string State { get; set; } = "unavailable";
    public string? Reason { get; set; }
    public string MetricId { get; set; } = string.Empty;
    public string Unit { get; set; } = string.Empty;
    public string DeltaUnit { get; set; } = string.Empty;
    public string Direction { get; set; } = string.Empty;
    public string Aggregation { get; set; } = string.Empty;
    public int WindowLimit { get; set; }
    public int WindowMatchCount { get; set; }
    public int SampleMatches { get; set; }
    public int MinimumMatches { get; set; }
    public string LobbyScope { get; set; } = string.Empty;
    public string? AnchorMatchId { get; set; }
    public string? MeasurementVersion { get; set; }
    public DateTime? DefinitionSinceUtc { get; set; }
    public string? ModeGroup { get; set; }
    public PersonalTrendPeriodDto? Reference { get; set; }
    public PersonalTrendPeriodDto? Current { get; set; }
    /// <summary>
    /// Nullable like Reference and Current, so a trend missing a period can leave the delta unset
    /// instead of reporting 0.
    /// </summary>
    public double? Delta { get; set; }
    public string? Change { get; set; }
    public bool IsEarlyRead { get; set; }
}

public sealed class PersonalTrendPeriodDto
{
    public double Value { get; set; }
    public int SampleMatches { get; set; }
    /// <summary>
    /// These are non-nullable DateTimes, so a period that is never set reports DateTime.MinValue
    /// for both bounds.
    /// </summary>
    public DateTime FirstPlayedAtUtc { get; set; }
    public DateTime LastPlayedAtUtc { get; set; }
}
