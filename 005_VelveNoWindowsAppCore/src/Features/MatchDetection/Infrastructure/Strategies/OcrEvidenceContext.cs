using System.Globalization;
using System.Text;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Strategies;

/// <summary>
/// Evidence context that queries OCR results for evidence samples.
/// Bridges IOcrEngine output to the policy evaluation system.
/// </summary>
public sealed class OcrEvidenceContext : IEvidenceContext
{
    /// <summary>
    /// Immutable per-frame snapshot; every sample built from it shares the same Timestamp and
    /// CurrentFrameId.
    /// </summary>
    private readonly OcrTextResults _ocrResults;
    /// <summary>
    /// Keys are lowercased sources; a null region holds every sample for that source, so lookups by
    /// source alone skip any scan.
    /// </summary>
    private readonly Dictionary<(string source, string? region), List<EvidenceSample>> _evidenceLookup;
    private readonly Lazy<string> _allTokensText;
    /// <summary>
    /// Case-insensitive and first-write-wins, so "Map" and "map" count as the same key and a later
    /// value never replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, string> _resolvedValues = new(StringComparer.OrdinalIgnoreCase);

    public string CurrentPhase { get; }
    public string? CurrentRoiSet { get; }
    public string? CurrentRoiSetCanonicalId { get; }
    public IReadOnlyList<string>? CurrentRoiSetTags { get; }
    public DateTimeOffset Timestamp { get; }
    public long CurrentFrameId { get; }

    public bool IsPhase(string phase) =>
        string.Equals(CurrentPhase, phase, StringComparison.OrdinalIgnoreCase);

    public bool IsRoiSet(string roiSet) =>
        string.Equals(CurrentRoiSet, roiSet, StringComparison.OrdinalIgnoreCase);

    public OcrEvidenceContext(
        OcrTextResults ocrResults,
        GamePhase currentPhase,
        string? currentRoiSet = null,
        string? canonicalRoiSet = null,
        IReadOnlyList<string>? roiSetTags = null,
        string? locale = null)
    {
        _ocrResults = ocrResults ?? throw new ArgumentNullException(nameof(ocrResults));
        // Phase names are stored lowercased so they can be compared with the literals like
        // "inlobby" that the strategy checks.
        CurrentPhase = currentPhase.ToString().ToLowerInvariant();
        CurrentRoiSet = currentRoiSet?.ToLowerInvariant();
        // Falls back to the raw ROI set id when no canonical id is given, so this is non-null
        // whenever currentRoiSet is.
        CurrentRoiSetCanonicalId = canonicalRoiSet?.ToLowerInvariant() ?? currentRoiSet?.ToLowerInvariant();
        CurrentRoiSetTags = roiSetTags;
        Timestamp = DateTimeOffset.UtcNow;
        // The frame id is the snapshot's 100ns timestamp, so two contexts built from the same
        // snapshot carry the same id.
        CurrentFrameId = ocrResults.SnapshotTimestamp100ns;

        _allTokensText = new Lazy<string>(() =>
            string.Join(" ", _ocrResults.AllTokens));

        // Must run last, because the samples read Timestamp and CurrentFrameId, which have to be
        // assigned first.
        _evidenceLookup = BuildEvidenceLookup(locale);
    }

    /// <summary>
    /// Gets evidence samples matching the specified source and optional region.
    /// </summary>
    public IEnumerable<EvidenceSample> GetEvidence(string source, string? region)
    {
        // A null source becomes the empty string, which no built key uses, so a null source only
        // ever yields the empty result.
        var key = (source?.ToLowerInvariant() ?? "", region?.ToLowerInvariant());

        // An exact hit includes the (source, null) aggregate, so a null region normally returns
        // here without reaching the scan below.
        if (_evidenceLookup.TryGetValue(key, out var evidence))
            return evidence;

        // Try without region.
        if (region == null && !string.IsNullOrEmpty(source))
        {
            var normalizedSource = source.ToLowerInvariant();
            return _evidenceLookup
                .Where(kvp => kvp.Key.source == normalizedSource)
                .SelectMany(kvp => kvp.Value);
        }

        return Enumerable.Empty<EvidenceSample>();
    }

    /// <summary>
    /// Builds the evidence lookup from OCR results.
    /// </summary>
    private Dictionary<(string source, string? region), List<EvidenceSample>> BuildEvidenceLookup(string? locale)
    {
        var lookup = new Dictionary<(string, string?), List<EvidenceSample>>();
        var allSamples = new List<EvidenceSample>();
        var tokenRegionMap = BuildTokenRegionMap();

        // Process region texts.
        if (_ocrResults.RegionTexts != null)
        {
            foreach (var (regionId, text) in _ocrResults.RegionTexts)
            {
                // Blank region text produces no sample, so that region is absent from every key
                // rather than showing up with empty text.
                if (string.IsNullOrWhiteSpace(text))
                    continue;

                // Per-region confidence is preferred; the frame mean is the fallback, and both are
                // clamped to 0..1.
                var confidence = _ocrResults.RegionConfidences?.TryGetValue(regionId, out var conf) == true
                    ? Math.Clamp(conf, 0f, 1f)
                    : Math.Clamp(_ocrResults.MeanConfidence, 0f, 1f);

                var sample = new EvidenceSample(
                    Source: $"text.{regionId}",
                    Region: regionId,
                    Value: text,
                    Confidence: confidence,
                    WallClockUtc: Timestamp,
                    FrameTicks100ns: CurrentFrameId,
                    NormalizedValue: NormalizeText(text),
                    Locale: locale);

                // Each region sample is filed four ways: by its own source with and without
                // region, and under the generic "ocr" source with and without region.
                AddToLookup(lookup, ($"text.{regionId}", regionId), sample);
                AddToLookup(lookup, ($"text.{regionId}", null), sample);

                // Also add generic "ocr" source.
                AddToLookup(lookup, ("ocr", regionId), sample);
                AddToLookup(lookup, ("ocr", null), sample);

                allSamples.Add(sample);
            }
        }

        // Process individual tokens.
        if (_ocrResults.TokenConfidences != null)
        {
            foreach (var (token, tokenConfidence) in _ocrResults.TokenConfidences)
            {
                // Find which region this token came from.
                var tokenRegion = tokenRegionMap.TryGetValue(token, out var mapped) ? mapped : FindBestRegionForToken(token);

                // Combine the per-token OCR confidence with the region-level confidence
                // so that tokens inherit trust from their source region.
                var combinedConfidence = Math.Clamp(tokenConfidence, 0f, 1f);
                if (tokenRegion != null &&
                    _ocrResults.RegionConfidences?.TryGetValue(tokenRegion, out var regionConf) == true)
                {
                    // Multiplies the two scores, e.g. a token at 0.8 in a region at 0.5 gives 0.4.
                    // The region factor is used unclamped, then the product is clamped.
                    combinedConfidence = Math.Clamp(combinedConfidence * regionConf, 0f, 1f);
                }

                var sample = new EvidenceSample(
                    Source: "ocr_token",
                    Region: tokenRegion,
                    Value: token,
                    Confidence: combinedConfidence,
                    WallClockUtc: Timestamp,
                    FrameTicks100ns: CurrentFrameId,
                    NormalizedValue: NormalizeText(token),
                    Locale: locale);

                AddToLookup(lookup, ("ocr_token", tokenRegion), sample);
                // Tokens with no region are filed only under the (ocr_token, null) key, through
                // both of these calls.
                AddToLookup(lookup, ("ocr_token", null), sample);

                allSamples.Add(sample);
            }
        }

        // Add combined tokens as a single evidence item (useful for patterns).
        if (_ocrResults.AllTokens != null && _ocrResults.AllTokens.Any())
        {
            // This sample goes only into allSamples and is not added to the lookup, so GetEvidence
            // never returns "ocr_all".
            var allTokensSample = GetAllTokensSample(locale);
            allSamples.Add(allTokensSample);
        }

        // allSamples is built but not returned; only the lookup leaves this method.
        return lookup;
    }

    /// <summary>
    /// Gets a sample containing all OCR tokens joined together.
    /// </summary>
    private EvidenceSample GetAllTokensSample(string? locale)
    {
        return new EvidenceSample(
            Source: "ocr_all",
            Region: null,
            Value: _allTokensText.Value,
            Confidence: Math.Clamp(_ocrResults.MeanConfidence, 0f, 1f),
            WallClockUtc: Timestamp,
            FrameTicks100ns: CurrentFrameId,
            NormalizedValue: NormalizeText(_allTokensText.Value),
            Locale: locale);
    }

    /// <summary>
    /// Adds or updates a lookup entry.
    /// </summary>
    private static void AddToLookup(
        Dictionary<(string, string?), List<EvidenceSample>> lookup,
        (string source, string? region) key,
        EvidenceSample sample)
    {
        key = (key.source.ToLowerInvariant(), key.region?.ToLowerInvariant());
        // Keeps insertion order within each key's list, so samples come back in the order the
        // dictionaries enumerated them.
        if (!lookup.TryGetValue(key, out var list))
        {
            list = new List<EvidenceSample>();
            lookup[key] = list;
        }

        list.Add(sample);
    }

    /// <summary>
    /// Builds a map of token -> region for quick lookup.
    /// </summary>
    private Dictionary<string, string?> BuildTokenRegionMap()
    {
        return new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds the best region for a token by checking which region contains it.
    /// </summary>
    private string? FindBestRegionForToken(string token)
    {
        string? bestRegion = null;
        // Starts at 0 with a strict greater-than, so regions at confidence 0 or below are never
        // chosen, and on ties the first region wins.
        float highestConfidence = 0f;

        if (_ocrResults.RegionTexts != null)
        {
            foreach (var (regionId, text) in _ocrResults.RegionTexts)
            {
                // Matches substrings, so a short token can land in whichever containing region has
                // the highest confidence, not the region it was actually read from.
                if (text?.Contains(token, StringComparison.OrdinalIgnoreCase) == true)
                {
                    var confidence = _ocrResults.RegionConfidences?.TryGetValue(regionId, out var conf) == true
                        ? conf
                        : _ocrResults.MeanConfidence;

                    if (confidence > highestConfidence)
                    {
                        highestConfidence = confidence;
                        bestRegion = regionId;
                    }
                }
            }
        }

        return bestRegion;
    }

    /// <summary>
    /// Normalizes text for comparison.
    /// </summary>
    private static string NormalizeText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        text = text.Trim().ToLowerInvariant();
        // Decomposes accented letters so the loop can drop their combining marks, e.g. "é" becomes
        // "e".
        var normalized = text.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);

        foreach (var c in normalized)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        }

        // Recomposes whatever characters remain into canonical composed form.
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// Records a resolved value for cross-region replay.
    /// </summary>
    public bool TryRecordResolvedValue(string sourceKey, string value)
    {
        // First write wins: a second record for the same key (case-insensitive) returns false and
        // keeps the original value.
        if (!_resolvedValues.ContainsKey(sourceKey))
        {
            _resolvedValues[sourceKey] = value;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Gets a previously resolved value.
    /// </summary>
    public bool TryGetResolvedValue(string sourceKey, out string? value)
    {
        return _resolvedValues.TryGetValue(sourceKey, out value);
    }

    /// <summary>
    /// Attempts to resolve fuzzy match against catalog with optional allowed IDs constraint.
    /// </summary>
    /// <param name="input">Raw text from OCR</param>
    /// <param name="catalogRef">Catalog reference ID (e.g., "markets.counterstrike")</param>
    /// <param name="threshold">Minimum fuzzy match score (0-100)</param>
    /// <param name="resolvedId">Resolved catalog item ID if successful</param>
    /// <param name="telemetry">Telemetry data about the match (optional)</param>
    /// <param name="allowedIds">Optional set of allowed catalog IDs to restrict search</param>
    /// <returns>True if fuzzy matching succeeded, false otherwise</returns>
    public bool TryResolveCatalogFuzzy(
        string input,
        string catalogRef,
        int threshold,
        out string? resolvedId,
        out FuzzyMatchTelemetry? telemetry,
        IReadOnlySet<string>? allowedIds = null)
    {
        // Always reports no match; outputs are cleared before returning false.
        resolvedId = null;
        telemetry = null;
        return false;
    }
}
