/*
 * Data shapes for season and skill-area configuration. A season holds its bands, its placement and
 * settle counts, and a reset rule. The reset rule is a type string plus a table of band-map
 * entries.
 */
namespace VelveNo.Models.DTO.Coaching;

public class ResetRuleDto
{
    public string Type { get; set; } = string.Empty;
    public List<BandMapEntryDto> Table { get; set; } = [];
}

public class SeasonConfigDto
{
    public string SeasonId { get; set; } = string.Empty;
    public DateTime StartUtc { get; set; }
    public DateTime? EndUtc { get; set; }
    public int PlacementMatches { get; set; }
    public int SettleThreshold { get; set; }
    public List<BandDto> Bands { get; set; } = [];
    public ResetRuleDto ResetRule { get; set; } = new();
}

public class SkillAreaDto
{
    public string Id { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public int Order { get; set; }
}
