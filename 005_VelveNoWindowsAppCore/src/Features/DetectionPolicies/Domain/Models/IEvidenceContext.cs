namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Context interface for evidence access and side effects.
/// Provides evaluators access to current state without direct dependencies.
/// </summary>
public interface IEvidenceContext
{
    /// <summary>Current game phase being evaluated</summary>
    string CurrentPhase { get; }

    /// <summary>Current ROI set being evaluated</summary>
    string CurrentRoiSet { get; }

    /// <summary>Get all evidence for a specific source and region</summary>
    IEnumerable<EvidenceSample> GetEvidence(string source, string? region = null);

    /// <summary>Timestamp of current frame/detection cycle</summary>
    DateTimeOffset Timestamp { get; }

    /// <summary>Unique frame ID within current session</summary>
    long CurrentFrameId { get; }

    /// <summary>Try to record a fuzzy-resolved catalog value for runtime lookups.</summary>
    bool TryRecordResolvedValue(string sourceKey, string value);

    /// <summary>Try to get a previously resolved catalog value for a raw source key.</summary>
    bool TryGetResolvedValue(string sourceKey, out string? value);

    /// <summary>
    /// Resolve an external catalog token through the typed fuzzy matcher without exposing
    /// the engine itself to infrastructure callers.
    /// </summary>
    bool TryResolveCatalogFuzzy(string input, string catalogRef, int threshold, out string? resolvedId, out Infrastructure.FuzzyMatchTelemetry? telemetry, IReadOnlySet<string>? allowedIds = null);

    /// <summary>Record observed evidence timestamp for recency checks.</summary>
    void RecordEvidenceSeen(string recencyKey) { } // Optional

    /// <summary>Check if some evidence was seen within a window.</summary>
    bool WasEvidenceSeenWithin(string recencyKey, TimeSpan window) => false; // Optional

    /// <summary>
    /// Get the score limit for a given game mode ID.
    /// Returns null if the mode ID is unmapped (e.g., custom games, brawl).
    /// </summary>
    /// <param name="modeId">Mode ID (e.g., "classic", "aram", "urf")</param>
    /// <returns>Score limit (e.g., 20, 50) or null if unmapped.</returns>
    int? GetScoreLimit(string modeId) => null; // Optional
}
