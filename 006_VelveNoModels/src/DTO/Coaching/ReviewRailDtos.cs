/*
 * Data shapes for the match review side rail and its fun facts, which are observed lives, fight
 * contexts and a keyed availability map.
 */
namespace VelveNo.Models.DTO.Coaching;

public class ReviewRailDto
{
    public GradeDto? Grade { get; set; }
    public string NarrativeStatus { get; set; } = string.Empty;
    public string? NarrativeText { get; set; }
    public List<GoalResultDto> Goals { get; set; } = [];
    public List<CoachInsightDto> Insights { get; set; } = [];
}

public sealed class ReviewFunFactsDto
{
    public ObservedLifeDto? BestLife { get; set; }
    public List<ObservedLifeDto> Lives { get; set; } = [];
    public List<FightContextDto> Fights { get; set; } = [];
    /// <summary>
    /// Starts empty. The default Dictionary comparer is ordinal and case-sensitive, so lookups must
    /// use the exact key casing.
    /// </summary>
    public Dictionary<string, InsightAvailabilityEntryDto> Availability { get; set; } =
        new Dictionary<string, InsightAvailabilityEntryDto>();
}

public sealed class ObservedLifeDto
{
    public int Kills { get; set; }
    /// <summary>
    /// Times are int milliseconds, so they top out at int.MaxValue, about 24.8 days. Nothing here
    /// enforces StartMs at or below EndMs.
    /// </summary>
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public bool EndsWithDeath { get; set; }
}

public sealed class FightContextDto
{
    public string FightId { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public string? FirstDamage { get; set; }
    public int? OpponentsMin { get; set; }
    public int? HealthAtFightStart { get; set; }
    /// <summary>
    /// Nullable so that an unknown value stays distinct from false.
    /// </summary>
    public bool? TookFightHurt { get; set; }
    public string? Weapon { get; set; }
}
