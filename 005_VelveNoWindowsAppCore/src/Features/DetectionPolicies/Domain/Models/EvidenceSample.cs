namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Immutable observation with provenance metadata.
/// Records what was observed, where, with what confidence, and when.
/// All timestamps normalized to UTC for deterministic replay.
/// </summary>
public sealed record EvidenceSample(
    /// <summary>Check source name (e.g., "OCR:PostGameScore", "UIA:LeagueWindow", "OCR:Keyword")</summary>
    string Source,

    /// <summary>Optional spatial source (capture region identifier)</summary>
    string? Region,

    /// <summary>Raw observed string value</summary>
    string Value,

    /// <summary>Confidence in this observation (0–100)</summary>
    float Confidence,

    /// <summary>Wall-clock time of observation (UTC, DateTimeOffset for precision)</summary>
    DateTimeOffset WallClockUtc,

    /// <summary>Frame timestamp in 100ns ticks for precise temporal correlation</summary>
    long FrameTicks100ns,

    /// <summary>Optional normalized/interpreted value (culture-invariant, cleaned)</summary>
    string? NormalizedValue = null,

    /// <summary>Source locale language code (e.g., "en-US", "pt-BR") for debugging culture-specific issues</summary>
    string? Locale = null)
{
    /// <summary>
    /// Composite key of source and region ("Source:Region", or just the source when no region is set).
    /// </summary>
    public string SourceRegionKey => Region != null ? $"{Source}:{Region}" : Source;

    /// <summary>
    /// Whether this sample is from a specific frame.
    /// </summary>
    public bool IsFromFrame(long frameTicks100ns) => FrameTicks100ns == frameTicks100ns;

    /// <summary>
    /// Whether this sample is within a time window before a reference time.
    /// </summary>
    public bool IsWithinTimeWindow(DateTimeOffset reference, TimeSpan window)
    {
        // A sample stamped after the reference time has a negative age and is excluded. The window
        // is inclusive at both ends, e.g. with a 5 s window a sample exactly 5 s old still counts,
        // but one 5.001 s old does not.
        var age = reference - WallClockUtc;
        return age >= TimeSpan.Zero && age <= window;
    }
}
