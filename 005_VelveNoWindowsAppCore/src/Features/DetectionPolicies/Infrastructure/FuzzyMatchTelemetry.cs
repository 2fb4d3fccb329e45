/*
 * Mutable data holder for the outcome of one fuzzy catalog match: scores, margin and threshold,
 * catalog identity, success flag, error text and timestamp. It contains no logic, and SourceText
 * and CatalogRef start empty rather than null.
 */
namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// Telemetry record describing the outcome of a fuzzy catalog match.
/// </summary>
public class FuzzyMatchTelemetry
{
    public string? MatchedId { get; set; }

    public string? MatchedAlias { get; set; }

    public string? Variant { get; set; }

    public int Score { get; set; }

    public int SecondBestScore { get; set; }

    public int Margin { get; set; }

    public int Threshold { get; set; }

    public string? CatalogVersion { get; set; }

    public bool Success { get; set; }

    public string? Error { get; set; }

    public DateTimeOffset Timestamp { get; set; }

    public string SourceText { get; set; } = string.Empty;

    public string CatalogRef { get; set; } = string.Empty;
}
