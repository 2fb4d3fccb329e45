/*
 * Describes one lobby type for a game: its display name, whether it is ranked, and its default
 * auto-analyze setting.
 */
namespace VelveNo.Models.Generated;

public class AnalysisLobbyCatalog
{
    public string Game { get; set; } = null!;

    public string LobbyTypeId { get; set; } = null!;

    public string DisplayName { get; set; } = null!;

    public bool IsRanked { get; set; }

    public bool DefaultAutoAnalyze { get; set; }
}
