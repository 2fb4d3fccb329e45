using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// OCR text and confidence results for a capture frame, ready for detection strategy consumption.
/// </summary>
/// <param name="RegionTexts">
/// Map of region ID to normalized OCR text (lowercased, trimmed).
/// Regions that did not resolve text are omitted.
/// </param>
/// <param name="AllTokens">
/// Every normalized token across all regions (flat list for broad matching).
/// </param>
/// <param name="MeanConfidence">
/// Mean confidence score across all resolved regions (0.0–1.0).
/// </param>
/// <param name="RegionConfidences">
/// Map of region ID to per-region mean confidence (0.0–1.0).
/// </param>
/// <param name="TokenConfidences">
/// Map of normalized token to [0.0–1.0] confidence score.
/// Allows strategies to verify individual evidence token confidence.
/// </param>
/// <param name="SnapshotTimestamp100ns">
/// QPC timestamp in 100-nanosecond units of the capture that produced this OCR result.
/// Used for deterministic event IDs.
/// </param>
/// <param name="Slots">
/// Optional symbolic HUD slots resolved by region-specific OCR recipes.
/// Keys are game-owned semantic slot names, not ROI IDs or image coordinates.
/// </param>
public sealed record OcrTextResults(
    IReadOnlyDictionary<string, string> RegionTexts,
    IReadOnlyList<string> AllTokens,
    float MeanConfidence,
    IReadOnlyDictionary<string, float> RegionConfidences,
    IReadOnlyDictionary<string, float>? TokenConfidences,
    long SnapshotTimestamp100ns,
    IReadOnlyDictionary<string, string>? Slots = null)
{
    /// <summary>
    /// Converts a full <see cref="OcrDetectionResult"/> into the compact <see cref="OcrTextResults"/>
    /// shape consumed by detection strategies.
    /// </summary>
    /// <param name="detection">The full multi-region detection result.</param>
    public static OcrTextResults FromDetectionResult(OcrDetectionResult detection)
    {
        var regionTexts = new Dictionary<string, string>();
        var regionConfidences = new Dictionary<string, float>();
        var allTokens = new List<string>();
        var tokenConfidences = new Dictionary<string, float>();

        foreach (var (regionId, info) in detection.RegionResults)
        {
            // Invariant lowercasing keeps the normalized text the same whatever the current
            // culture.
            var normalized = info.Text.Trim().ToLowerInvariant();
            regionTexts[regionId] = normalized;
            regionConfidences[regionId] = info.Confidence;
            foreach (var token in info.Tokens)
            {
                var normalizedToken = token.Trim().ToLowerInvariant();
                // Tokens that are empty after trimming are dropped, but a region whose text trims
                // to empty is still stored.
                if (!string.IsNullOrEmpty(normalizedToken))
                {
                    // Tokens are added to the flat list even when repeated, so a token in two
                    // regions appears twice.
                    allTokens.Add(normalizedToken);
                    // Looked up with the raw token, so confidences keyed by a differently cased or
                    // padded form are not found and the token is kept without a confidence.
                    if (info.TokenConfidences?.TryGetValue(token, out var tokenConf) == true)
                    {
                        // The same token seen in several regions keeps its highest confidence;
                        // e.g. 0.6 and 0.9 give 0.9.
                        if (tokenConfidences.TryGetValue(normalizedToken, out var existing))
                        {
                            // Keep maximum confidence across regions for the token
                            tokenConfidences[normalizedToken] = Math.Max(existing, tokenConf);
                        }
                        else
                        {
                            tokenConfidences[normalizedToken] = tokenConf;
                        }
                    }
                }
            }
        }

        // Plain unweighted average over regions; e.g. 0.9 and 0.5 give 0.7 whatever each region's
        // token count. No regions yields 0.
        var meanConfidence = regionConfidences.Count > 0
            ? regionConfidences.Values.Average()
            : 0f;

        // Slots are not carried over here and stay null.
        return new OcrTextResults(
            regionTexts,
            allTokens,
            meanConfidence,
            regionConfidences,
            tokenConfidences.Count > 0 ? tokenConfidences : null,
            detection.SnapshotTimestamp100ns);
    }
}
