using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;

/// <summary>
/// Represents a detection frame result containing all match detection events.
/// </summary>
public sealed class DetectionFrame
{
    /// <summary>
    /// Frame number in the detection sequence.
    /// </summary>
    public required long FrameNumber { get; init; }

    /// <summary>
    /// Timestamp when the frame was captured.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Detected keywords in the frame.
    /// </summary>
    public IReadOnlyList<KeywordDetection> Keywords { get; init; } = Array.Empty<KeywordDetection>();

    /// <summary>
    /// Detected patterns in the frame.
    /// </summary>
    public IReadOnlyList<PatternMatch> Patterns { get; init; } = Array.Empty<PatternMatch>();

    /// <summary>
    /// Detected entities in the frame.
    /// </summary>
    public IReadOnlyList<EntityDetection> Entities { get; init; } = Array.Empty<EntityDetection>();

    /// <summary>
    /// Named ROI set that produced the active region plan.
    /// </summary>
    public string? ActiveRoiSet { get; init; }

    /// <summary>
    /// Coarse UI phase inferred from high-priority ROI OCR.
    /// </summary>
    public string? Phase { get; init; }

    /// <summary>
    /// Raw OCR text results from all regions.
    /// </summary>
    public IReadOnlyList<OcrResult> OcrResults { get; init; } = Array.Empty<OcrResult>();

    /// <summary>
    /// The content hash of the deduplicated detection frame.
    /// </summary>
    public string? ContentHash { get; init; }

    /// <summary>
    /// Calculates a content hash for the given OCR results.
    /// </summary>
    public static string CalculateContentHash(IEnumerable<OcrResult> ocrResults)
    {
        var sb = new System.Text.StringBuilder();
        foreach (var result in ocrResults)
        {
            // Order matters: the same results in a different order give a different hash. Region
            // and text are joined as "id:text;" per result.
            sb.Append(result.RegionId).Append(':').Append(result.Text).Append(';');
        }

        // An empty sequence yields an empty string rather than a hash, so callers can tell "no OCR
        // text" from any real content.
        if (sb.Length == 0) return string.Empty;

        var bytes = System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        var hash = System.Security.Cryptography.SHA256.HashData(bytes);
        // Only the first 8 of the 32 SHA-256 bytes are kept, giving 16 lowercase hex characters;
        // this is compact but allows rare collisions.
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }
}
