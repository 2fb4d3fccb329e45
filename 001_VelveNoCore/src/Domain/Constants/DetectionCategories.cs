namespace VelveNo.Core.Domain.Constants;

/// <summary>
/// The detection categories the agent itself acts on (semantic-event and keyword categories of a
/// detection policy). A policy may use these names as they are; any other category must carry the
/// "custom_" prefix.
/// </summary>
public static class DetectionCategories
{
    public static readonly IReadOnlySet<string> Reserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "match", "transition", "telemetry", "navigation", "round", "round_state", "score", "kill_feed", "objective",
    };

    public static bool IsReserved(string? category) => category is not null && Reserved.Contains(category);
}
