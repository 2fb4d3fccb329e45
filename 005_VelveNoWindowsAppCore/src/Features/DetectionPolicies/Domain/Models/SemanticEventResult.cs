namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Result of evaluating a semantic event against evidence.
/// Only contains semantic event metadata and trigger data.
/// Does NOT contain phase context (phase is runtime state, not semantic event metadata).
/// </summary>
public sealed record SemanticEventResult(
    string EventId,
    string Name,
    string Category,
    int Priority,
    float Score,
    int TriggerIndex,
    IReadOnlyDictionary<string, object> Data,
    DateTimeOffset Timestamp,
    bool Immediate)
{
    public string ExtractorFingerprint()
    {
        // Trigger evidence keys are excluded so only extracted values decide whether two results
        // count as the same.
        var parts = this.Data
            .Where(kvp => !kvp.Key.StartsWith("evidence.", StringComparison.OrdinalIgnoreCase))
            .OrderBy(kvp => kvp.Key, StringComparer.OrdinalIgnoreCase)
            .Select(kvp => kvp.Key.ToLowerInvariant() +
                           "=" +
                           Convert.ToString(kvp.Value, System.Globalization.CultureInfo.InvariantCulture));

        // The unit separator joins parts, so key=value pairs cannot blur into each other through
        // ordinary text.
        return string.Join("\u001F", parts);
    }
}
