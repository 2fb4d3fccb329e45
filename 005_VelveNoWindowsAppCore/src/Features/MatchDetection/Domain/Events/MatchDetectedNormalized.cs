using System;
using System.Collections.Generic;
using System.Linq;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>
/// Normalized match event with strict field mapping. All fields are populated from detection + catalog + strategy.
/// Ensures schema consistency and traceable catalog provenance.
/// </summary>
public sealed record MatchDetectedNormalized : DomainEvent
{
    private const int CurrentSchema = 1;
    /// <summary>
    /// Part of IdempotencyKey; changing it gives every event a new key, so events seen before would
    /// no longer match as duplicates.
    /// </summary>
    private const int IdempotencyVersion = 1;

    // Strict field mapping constants
    private const int MaxSnippetLength = 120;
    /// <summary>
    /// These limits cap payload size; the property summaries state the same numbers and need
    /// updating together with them.
    /// </summary>
    private const int MaxSnippets = 5;
    private const int MaxCandidates = 3;

    /// <summary>Session this match belongs to.</summary>
    public required GameSessionId SessionId { get; init; }

    /// <summary>Canonical game identifier (never null or whitespace).</summary>
    public required string GameId { get; init; }

    /// <summary>Human-readable game display name (optional).</summary>
    public string? GameDisplayName { get; init; }

    /// <summary>Resolved playlist ID (canonical).</summary>
    public string? PlaylistId { get; init; }

    /// <summary>Resolved mode ID (canonical).</summary>
    public string? ModeId { get; init; }

    /// <summary>Resolved map ID (canonical).</summary>
    public string? MapId { get; init; }

    /// <summary>Localized playlist display name.</summary>
    public string? PlaylistDisplay { get; init; }

    /// <summary>Localized mode display name.</summary>
    public string? ModeDisplay { get; init; }

    /// <summary>Localized map display name.</summary>
    public string? MapDisplay { get; init; }

    /// <summary>Aggregate confidence in the detection.</summary>
    public required DetectionConfidence Confidence { get; init; }

    /// <summary>Playlist detection score (0.0-1.0).</summary>
    public double? PlaylistScore { get; init; }

    /// <summary>Mode detection score (0.0-1.0).</summary>
    public double? ModeScore { get; init; }

    /// <summary>Map detection score (0.0-1.0).</summary>
    public double? MapScore { get; init; }

    /// <summary>Total number of evidence items collected.</summary>
    public int EvidenceCount { get; init; }

    /// <summary>Sanitized evidence snippets for backend (max 5).</summary>
    public string[]? EvidenceSnippets { get; init; }

    /// <summary>Playlist candidate array (max 3).</summary>
    public CatalogCandidate[]? PlaylistCandidates { get; init; }

    /// <summary>Mode candidate array (max 3).</summary>
    public CatalogCandidate[]? ModeCandidates { get; init; }

    /// <summary>Map candidate array (max 3).</summary>
    public CatalogCandidate[]? MapCandidates { get; init; }

    /// <summary>Whether detection was ambiguous.</summary>
    public bool IsAmbiguous { get; init; }

    /// <summary>Optional catalog provenance for traceability.</summary>
    public CatalogProvenance? Catalog { get; init; }

    /// <summary>Normalization policy version used (for schema evolution).</summary>
    public string? NormalizationPolicyVersion { get; init; }

    /// <summary>Detection group ID (shared across related events for idempotency and batching).</summary>
    public required Guid DetectionGroupId { get; init; }

    /// <summary>Strategy/evaluator version identifier (e.g., "phase3-weighted-v3", "phase4-recon").</summary>
    public required string StrategyVersion { get; init; }

    /// <summary>Timestamp in 100-nanosecond ticks for traceability and deterministic ordering.</summary>
    public long Timestamp100ns { get; init; }

    /// <summary>Idempotency key: composite of (SessionId, DetectionGroupId, Timestamp100ns, IdempotencyVersion).</summary>
    public string IdempotencyKey => $"{SessionId.Value:N}:{DetectionGroupId:N}:{Timestamp100ns}:v{IdempotencyVersion}";

    /// <summary>Metadata key-value pairs for diagnostics and debugging.</summary>
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    /// <summary>
    /// Initializes normalized event with default schema version.
    /// </summary>
    public MatchDetectedNormalized()
    {
        // Set in the constructor so events built through object initializers, not only through
        // Create, carry the schema version.
        SchemaVersion = CurrentSchema;
    }

    /// <summary>
    /// Factory method: Create normalized event with strict field mapping.
    /// </summary>
    public static MatchDetectedNormalized Create(
        GameSessionId sessionId,
        string gameId,
        string? gameDisplayName,
        string? playlistId,
        string? modeId,
        string? mapId,
        string? playlistDisplay,
        string? modeDisplay,
        string? mapDisplay,
        DetectionConfidence confidence,
        double? playlistScore,
        double? modeScore,
        double? mapScore,
        int evidenceCount,
        IEnumerable<string>? evidenceSnippets,
        IEnumerable<CatalogCandidate>? playlistCandidates,
        IEnumerable<CatalogCandidate>? modeCandidates,
        IEnumerable<CatalogCandidate>? mapCandidates,
        bool isAmbiguous,
        CatalogProvenance? catalogProvenance,
        string? normalizationPolicyVersion,
        Guid detectionGroupId,
        string strategyVersion,
        long timestamp100ns,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        // GameId is the only string input validated; display names, playlist, mode and map IDs and
        // StrategyVersion pass through unchanged, including null or empty.
        if (string.IsNullOrWhiteSpace(gameId))
            throw new ArgumentException("GameId cannot be null or whitespace", nameof(gameId));

        // Negative inputs become 0 here, so EvidenceCount is never negative; it is not checked
        // against the snippet count, which is at most 5.
        if (evidenceCount < 0)
            evidenceCount = 0;

        // A negative timestamp becomes 0, which also feeds IdempotencyKey, so two events that
        // differ only by negative timestamps get the same key.
        if (timestamp100ns < 0)
            timestamp100ns = 0;

        // Clamp scores to [0.0, 1.0]
        playlistScore = playlistScore.HasValue ? Math.Clamp(playlistScore.Value, 0.0, 1.0) : (double?)null;
        // Out-of-range scores are clamped rather than rejected: 1.4 becomes 1.0 and -0.2 becomes
        // 0.0. A missing score stays null instead of becoming 0.
        modeScore = modeScore.HasValue ? Math.Clamp(modeScore.Value, 0.0, 1.0) : (double?)null;
        mapScore = mapScore.HasValue ? Math.Clamp(mapScore.Value, 0.0, 1.0) : (double?)null;

        // Take the first 5 evidence snippets, then sanitize and truncate (max 120 chars each)
        var sanitizedSnippets = evidenceSnippets?
            .Take(MaxSnippets)
            .Select(s => SanitizeSnippet(s))
            .OfType<string>()
            .Where(s => !string.IsNullOrEmpty(s))
            .ToArray();

        // Truncate candidates to top 3 (by score)
        var playlistCandidatesArray = playlistCandidates?
            .OrderByDescending(c => c.Score)
            .Take(MaxCandidates)
            .ToArray();

        var modeCandidatesArray = modeCandidates?
            .OrderByDescending(c => c.Score)
            .Take(MaxCandidates)
            .ToArray();

        // Candidate lists are sorted by score descending before taking the first 3, so the array
        // is ordered best-first; a null input stays null rather than becoming empty.
        var mapCandidatesArray = mapCandidates?
            .OrderByDescending(c => c.Score)
            .Take(MaxCandidates)
            .ToArray();

        // Build metadata with catalog age if available
        var enrichedMetadata = metadata is not null ? new Dictionary<string, string>(metadata) : new Dictionary<string, string>();

        if (catalogProvenance is not null)
        {
            if (catalogProvenance.CachedAtUtc.HasValue)
            {
                // Age is measured against the clock at creation, not against Timestamp100ns, so
                // the same inputs created later give a larger value. A CachedAtUtc in the future
                // gives a negative age; "F0" rounds, so 12.6 seconds is stored as "13".
                var age = (DateTimeOffset.UtcNow - catalogProvenance.CachedAtUtc.Value).TotalSeconds;
                enrichedMetadata["catalogAgeSeconds"] = age.ToString("F0");
            }
        }

        // Metadata is left null when nothing was supplied and no catalog age was added, so
        // consumers must handle both null and non-empty.
        return new MatchDetectedNormalized
        {
            SessionId = sessionId,
            GameId = gameId,
            GameDisplayName = gameDisplayName,
            PlaylistId = playlistId,
            ModeId = modeId,
            MapId = mapId,
            PlaylistDisplay = playlistDisplay,
            ModeDisplay = modeDisplay,
            MapDisplay = mapDisplay,
            Confidence = confidence,
            PlaylistScore = playlistScore,
            ModeScore = modeScore,
            MapScore = mapScore,
            EvidenceCount = evidenceCount,
            EvidenceSnippets = sanitizedSnippets,
            PlaylistCandidates = playlistCandidatesArray,
            ModeCandidates = modeCandidatesArray,
            MapCandidates = mapCandidatesArray,
            IsAmbiguous = isAmbiguous,
            Catalog = catalogProvenance,
            NormalizationPolicyVersion = normalizationPolicyVersion,
            DetectionGroupId = detectionGroupId,
            StrategyVersion = strategyVersion,
            Timestamp100ns = timestamp100ns,
            Metadata = enrichedMetadata.Count > 0 ? enrichedMetadata : null,
            CorrelationId = detectionGroupId
        };
    }

    /// <summary>
    /// Sanitizes evidence snippet: collapse whitespace, uppercase, truncate.
    /// </summary>
    private static string? SanitizeSnippet(string? snippet)
    {
        // Returns null for null, empty or whitespace-only input; the caller's OfType step removes
        // these nulls.
        if (string.IsNullOrWhiteSpace(snippet))
            return null;

        // Collapse multiple spaces into one
        snippet = System.Text.RegularExpressions.Regex.Replace(snippet, @"\s+", " ").Trim();

        // Uppercase for consistency
        snippet = snippet.ToUpperInvariant();

        // Truncate to max length
        if (snippet.Length > MaxSnippetLength)
            snippet = snippet.Substring(0, MaxSnippetLength - 3) + "...";

        // The result is at most 120 characters: longer text keeps its first 117 characters plus
        // "...", so a 200-character snippet becomes 117 + 3.
        return snippet;
    }
}
