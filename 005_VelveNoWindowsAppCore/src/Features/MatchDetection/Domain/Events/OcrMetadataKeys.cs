namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>
/// Shared <c>OcrMatchEndCandidateDetected.Metadata</c> key vocabulary +
/// validation helper.
/// </summary>
/// <remarks>
/// <para>
/// <b>Schema bound:</b> at most <see cref="MaxEntries"/> keys, each a member
/// of the <see cref="KnownKeys"/> vocabulary.
/// </para>
/// </remarks>
public static class OcrMetadataKeys
{
    /// <summary>
    /// Metadata keys accepted in OcrMatchEndCandidateDetected.Metadata; any key not listed here is
    /// dropped by ClampMetadata.
    /// </summary>
    public const string RoiSet = "roiSet";
    public const string Rule = "rule";
    public const string Token = "token";
    public const string Model = "model";
    public const string ModelChecksum = "modelChecksum";

    /// <summary>
    /// With only five known keys, filtering alone already keeps the count at or below this limit.
    /// </summary>
    public const int MaxEntries = 10;

    /// <summary>
    /// Comparison is ordinal and case-sensitive, so "RoiSet" does not count as the known key
    /// "roiSet".
    /// </summary>
    private static readonly HashSet<string> KnownKeys = new()
    {
        RoiSet, Rule, Token, Model, ModelChecksum
    };

    public static bool IsValid(IReadOnlyDictionary<string, string>? metadata)
    {
        // Null counts as valid, matching the optional Metadata property.
        if (metadata is null) return true;
        if (metadata.Count > MaxEntries) return false;
        // A single unknown key makes the whole dictionary invalid, whereas ClampMetadata silently
        // removes it.
        return metadata.Keys.All(KnownKeys.Contains);
    }

    public static IReadOnlyDictionary<string, string>? ClampMetadata(
        IReadOnlyDictionary<string, string>? metadata)
    {
        // An empty input maps to null, so consumers only ever see null or a non-empty dictionary.
        if (metadata is null || metadata.Count == 0) return null;
        // Filtering happens before Take, so unknown keys never use up the entry limit; keys are
        // already unique, so ToDictionary cannot throw on duplicates.
        Dictionary<string, string> bounded = metadata
            .Where(kvp => KnownKeys.Contains(kvp.Key))
            .Take(MaxEntries)
            .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
        // If every key was unknown the result is null, not an empty dictionary.
        return bounded.Count > 0 ? bounded : null;
    }
}
