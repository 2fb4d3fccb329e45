/*
 * Data shapes for the worst map and mode breakdown. Each cell lists the player's value for each
 * metric against an optional baseline.
 */
namespace VelveNo.Models.DTO.Coaching;

public class WhyLineDto
{
    public string MetricId { get; set; } = string.Empty;
    public double YourValue { get; set; }
    /// <summary>
    /// Nullable, so a metric without a baseline holds null rather than 0.
    /// </summary>
    public double? BaselineValue { get; set; }
    public string Provenance { get; set; } = string.Empty;
}

public class WorstCellDto
{
    public string Name { get; set; } = string.Empty;
    public string LobbyType { get; set; } = string.Empty;
    public int Matches { get; set; }
    public double WinRate { get; set; }
    public List<WhyLineDto> Why { get; set; } = [];
}

public class WorstMapModeDto
{
    public WorstCellDto? Map { get; set; }
    public WorstCellDto? Mode { get; set; }
    public int MinMatches { get; set; }
    public string? Reason { get; set; }
}
