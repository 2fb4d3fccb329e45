using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events
{
    /// <summary>
    /// Event emitted when normalized match end is detected.
    /// 
    /// Contract:
    /// - Evidence snippets are sanitized and bounded; outcome candidates are bounded by score.
    /// - IdempotencyKey = sessionId:detectionGroupId:timestampTicks:v1; retries are safe.
    /// - Strategy versions enable rollback.
    /// </summary>
    public sealed record MatchEndDetectedNormalized : DomainEvent
    {
        /// <summary>
        /// Assigned to SchemaVersion by the constructor, so every instance carries it, including
        /// those built with an object initializer instead of Create.
        /// </summary>
        private const int CurrentSchema = 1;
        /// <summary>
        /// Suffix of IdempotencyKey. Changing it changes every key and defeats deduplication
        /// against events already stored under the old value.
        /// </summary>
        private const int IdempotencyVersion = 1;
        private const int MaxSnippetLength = 120;
        private const int MaxSnippets = 5;
        /// <summary>
        /// Candidates are sorted by Score descending before this limit is applied. With equal
        /// scores, OrderByDescending is stable, so the input order among ties decides which
        /// candidates survive.
        /// </summary>
        private const int MaxCandidates = 3;
        
        /// <summary>
        /// Sets the schema version from CurrentSchema. Required members still have to be supplied
        /// through an object initializer.
        /// </summary>
        public MatchEndDetectedNormalized()
        {
            SchemaVersion = CurrentSchema;
        }
        
        /// <summary>
        /// Session identifier.
        /// </summary>
        public required GameSessionId SessionId { get; init; }
        
        /// <summary>
        /// Canonical game identifier (e.g., "lol", "cs2", "dota2").
        /// </summary>
        public required string GameId { get; init; }
        
        /// <summary>
        /// Human-readable game name for display.
        /// </summary>
        public string? GameDisplayName { get; init; }
        
        /// <summary>
        /// How the match ended.
        /// </summary>
        public required OcrEndReason EndReason { get; init; }
        
        /// <summary>
        /// ID of the matched outcome if OCR succeeded; null if outcome unknown.
        /// </summary>
        public MatchOutcomeId? OutcomeId { get; init; }
        
        /// <summary>
        /// Human-readable outcome label for display.
        /// </summary>
        public string? OutcomeDisplay { get; init; }
        
        /// <summary>
        /// Detection confidence level.
        /// </summary>
        public required DetectionConfidence Confidence { get; init; }
        
        /// <summary>
        /// Normalized outcome confidence score (0.0-1.0).
        /// Higher is better: 1.0 = perfect OCR match, 0.0 = no match.
        /// </summary>
        public double? OutcomeScore { get; init; }
        
        /// <summary>
        /// Number of valid OCR hits that contributed to outcome determination.
        /// </summary>
        public int EvidenceCount { get; init; }
        
        /// <summary>
        /// Sanitized evidence snippets for audit trail (max 5, bounded size).
        /// </summary>
        public string[]? EvidenceSnippets { get; init; }
        
        /// <summary>
        /// Top outcome candidates by score (max 3).
        /// </summary>
        public OutcomeCandidate[]? OutcomeCandidates { get; init; }
        
        /// <summary>
        /// True if detection is ambiguous.
        /// </summary>
        public bool IsAmbiguous { get; init; }
        
        /// <summary>
        /// Catalog version and cache metadata for provenance tracking.
        /// </summary>
        public CatalogProvenance? Catalog { get; init; }
        
        /// <summary>
        /// Normalization policy version used for this detection (for replay capability).
        /// </summary>
        public string? NormalizationPolicyVersion { get; init; }
        
        /// <summary>
        /// Detection group ID for idempotency and tracking.
        /// </summary>
        public required Guid DetectionGroupId { get; init; }
        
        /// <summary>
        /// The detection strategy version that produced this detection (for rollback support).
        /// </summary>
        public required string StrategyVersion { get; init; }
        
        /// <summary>
        /// Frame timestamp in 100-nanosecond Windows FILETIME ticks.
        /// </summary>
        public long Timestamp100ns { get; init; }
        
        /// <summary>
        /// Idempotency key for deduplication and retry-safe processing.
        /// Key is stable per detected event (stable across retries).
        /// Format: sessionId:detectionGroupId:timestampTicks:v1
        /// </summary>
        public string IdempotencyKey =>
            $"{SessionId.Value:N}:{DetectionGroupId:N}:{Timestamp100ns}:v{IdempotencyVersion}";
        
        /// <summary>
        /// Diagnostic metadata for troubleshooting and observability.
        /// </summary>
        public IReadOnlyDictionary<string, string>? Metadata { get; init; }
        
        /// <summary>
        /// Create a MatchEndDetectedNormalized event with validation and normalization.
        /// </summary>
        public static MatchEndDetectedNormalized Create(
            GameSessionId sessionId,
            string gameId,
            string? gameDisplayName,
            OcrEndReason endReason,
            MatchOutcomeId? outcomeId,
            string? outcomeDisplay,
            DetectionConfidence confidence,
            double? outcomeScore,
            int evidenceCount,
            IEnumerable<string>? evidenceSnippets,
            IEnumerable<OutcomeCandidate>? outcomeCandidates,
            bool isAmbiguous,
            CatalogProvenance? catalogProvenance,
            string? normalizationPolicyVersion,
            Guid detectionGroupId,
            string strategyVersion,
            long timestamp100ns,
            IReadOnlyDictionary<string, string>? metadata = null)
        {
            // GameId is the only input that is rejected. Every other out-of-range value is clamped
            // or trimmed instead of throwing.
            if (string.IsNullOrWhiteSpace(gameId))
                throw new ArgumentException("GameId cannot be null or whitespace", nameof(gameId));
            
            // A negative evidence count is clamped to 0 instead of rejected, so the event is still
            // emitted.
            if (evidenceCount < 0)
                evidenceCount = 0;
            
            // Negative frame ticks are clamped to 0, and the timestamp is part of IdempotencyKey.
            // All events with a negative timestamp in the same session and detection group
            // therefore share one key and deduplicate to a single event.
            if (timestamp100ns < 0)
                timestamp100ns = 0;
            
            // Normalize outcome score to [0, 1] range
            if (outcomeScore.HasValue)
                outcomeScore = Math.Clamp(outcomeScore.Value, 0.0, 1.0);
            
            // Bound evidence snippets and sanitize them
            var boundedSnippets = evidenceSnippets?
                .Take(MaxSnippets)
                .Select(s => SanitizeSnippet(s))
                .OfType<string>()
                .Where(s => !string.IsNullOrEmpty(s))
                .ToArray();
            
            // Bound outcome candidates by score
            var boundedCandidates = outcomeCandidates?
                .OrderByDescending(c => c.Score)
                .Take(MaxCandidates)
                .ToArray();
            
            // Copy metadata
            var sanitizedMetadata = metadata != null
                ? new Dictionary<string, string>(metadata)
                : new Dictionary<string, string>();
            
            // Add catalog provenance to metadata
            if (catalogProvenance != null)
            {
                // Record catalog age
                if (catalogProvenance.CachedAtUtc.HasValue)
                {
                    // Catalog age is measured against the wall clock at creation time, so two
                    // events built from the same inputs at different moments differ in this entry.
                    // A CachedAtUtc in the future gives a negative age.
                    var age = DateTimeOffset.UtcNow - catalogProvenance.CachedAtUtc.Value;
                    // "F0" rounds to whole seconds, e.g. an age of 42.6 s is stored as "43". The
                    // format is culture-sensitive, and this entry overwrites any caller-supplied
                    // "catalogAgeSeconds" key.
                    sanitizedMetadata["catalogAgeSeconds"] = age.TotalSeconds.ToString("F0");
                }
            }

            // CorrelationId is set to the detection group, so events of one group correlate even
            // without an external correlation id. Metadata is left null rather than empty when
            // nothing was supplied and no catalog age was recorded.
            return new MatchEndDetectedNormalized
            {
                SessionId = sessionId,
                GameId = gameId,
                GameDisplayName = gameDisplayName,
                EndReason = endReason,
                OutcomeId = outcomeId,
                OutcomeDisplay = outcomeDisplay,
                Confidence = confidence,
                OutcomeScore = outcomeScore,
                EvidenceCount = evidenceCount,
                EvidenceSnippets = boundedSnippets,
                OutcomeCandidates = boundedCandidates,
                IsAmbiguous = isAmbiguous,
                Catalog = catalogProvenance,
                NormalizationPolicyVersion = normalizationPolicyVersion,
                DetectionGroupId = detectionGroupId,
                StrategyVersion = strategyVersion,
                Timestamp100ns = timestamp100ns,
                Metadata = sanitizedMetadata.Count > 0 ? sanitizedMetadata : null,
                CorrelationId = detectionGroupId
            };
        }
        
        /// <summary>
        /// Sanitize snippet and bound size.
        /// Collapses whitespace and uppercases the text.
        /// </summary>
        private static string? SanitizeSnippet(string? snippet)
        {
            // Blank or whitespace-only snippets become null here and are filtered out by the
            // caller. Because Take(MaxSnippets) runs before this filter, dropped blanks are not
            // replaced, and the result can hold fewer than five snippets even when more non-blank
            // input exists.
            if (string.IsNullOrWhiteSpace(snippet))
                return null;
            
            // Collapse whitespace
            snippet = Regex.Replace(snippet, @"\s+", " ").Trim();
            
            // Normalize case
            snippet = snippet.ToUpperInvariant();
            
            // Truncate to max length with ellipsis
            if (snippet.Length > MaxSnippetLength)
                snippet = snippet.Substring(0, MaxSnippetLength - 3) + "...";
            
            // The result never exceeds MaxSnippetLength. For example, a 200-character snippet
            // becomes its first 117 characters plus "...", which is exactly 120.
            return snippet;
        }
    }

    /// <summary>
    /// Event for requesting stream/game context switch.
    /// </summary>
    public sealed record GameSwitchRequested : DomainEvent
    {
        /// <summary>
        /// The session, game ids and trigger are plain strings and are not validated here;
        /// FromSemanticEvent copies them unchanged.
        /// </summary>
        public required string SessionId { get; init; }
        public required string FromGameId { get; init; }
        public required string ToGameId { get; init; }
        public required string TriggeringEvent { get; init; }
        /// <summary>
        /// Both a wall-clock timestamp and frame ticks are carried, and nothing here checks that
        /// they agree.
        /// </summary>
        public DateTimeOffset Timestamp { get; init; }
        public long FrameTicks100ns { get; init; }
        
        /// <summary>
        /// Whether to abort active match before switching.
        /// </summary>
        public bool AbortActiveMatch { get; init; } = true;
        
        /// <summary>
        /// Priority of this switch request.
        /// </summary>
        public int Priority { get; init; } = 100;
        
        /// <summary>
        /// Creates a game switch event from a semantic event.
        /// </summary>
        public static GameSwitchRequested FromSemanticEvent(string sessionId, string fromGameId, string toGameId, 
            string triggeringEvent, DateTimeOffset timestamp, long frameTicks100ns, 
            bool abortActiveMatch = true, int priority = 100)
        {
            // Only the fields listed here are set. CorrelationId and other DomainEvent members
            // keep whatever defaults the base type gives them.
            return new GameSwitchRequested
            {
                SessionId = sessionId,
                FromGameId = fromGameId,
                ToGameId = toGameId,
                TriggeringEvent = triggeringEvent,
                Timestamp = timestamp,
                FrameTicks100ns = frameTicks100ns,
                AbortActiveMatch = abortActiveMatch,
                Priority = priority
            };
        }
    }
}
