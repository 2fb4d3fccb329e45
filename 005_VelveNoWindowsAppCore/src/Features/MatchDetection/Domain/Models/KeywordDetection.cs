/*
 * Holds one detected keyword as an immutable record. Category, region id and language are
 * lowercased at construction so they compare without regard to case; value and confidence are kept
 * unchanged.
 */
namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;

/// <summary>
/// Detected keyword.
/// </summary>
public sealed record KeywordDetection
{
    public string Category { get; }
    public string Value { get; }
    public float Confidence { get; }
    public string? RegionId { get; }
    public string? Language { get; }

    public KeywordDetection(
        string category,
        string value,
        float confidence,
        string? regionId = null,
        string? language = null)
    {
        // A null category throws here; the optional fields may be null.
        Category = category.ToLowerInvariant();
        Value = value;
        Confidence = confidence;
        RegionId = regionId?.ToLowerInvariant();
        Language = language?.ToLowerInvariant();
    }
}
