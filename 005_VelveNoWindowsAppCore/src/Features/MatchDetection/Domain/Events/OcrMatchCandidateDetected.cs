using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System.Collections.Generic;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>
/// The consolidated OCR result that passes the match detection gate.
/// </summary>
public sealed record OcrMatchCandidateDetected : DomainEvent
{
    private const int CurrentSchema = 1;

    /// <summary>Creates an event stamped with the current schema version.</summary>
    public OcrMatchCandidateDetected() : base()
    {
        // The parameterless constructor, which object initializers use, always stamps the current
        // schema. The explicit constructor instead takes schemaVersion from its caller, so an
        // event rebuilt from stored data keeps its recorded version.
        SchemaVersion = CurrentSchema;
    }

    /// <summary>The session this detection took place in.</summary>
    public required GameSessionId SessionId { get; init; }

    /// <summary>Stable identifier for the recognized game.</summary>
    public required string GameId { get; init; }

    /// <summary>Friendly label for the game.</summary>
    public string? GameDisplayName { get; init; }

    /// <summary>Mode the game was detected in.</summary>
    public string? GameMode { get; init; }

    /// <summary>Map / arena name at the moment the OCR sweep emitted its result.</summary>
    public string? MapName { get; init; }

    /// <summary>The <see cref="DetectionConfidence"/> for the consolidated candidate.</summary>
    public required DetectionConfidence Confidence { get; init; }

    /// <summary>Number of independent strategy samples that contributed.</summary>
    public int EvidenceCount { get; init; }

    /// <summary>Stable id for the OCR sweep this candidate came from.</summary>
    public required System.Guid DetectionGroupId { get; init; }

    /// <summary>Strategy version of the producer that emitted this event.</summary>
    public required string StrategyVersion { get; init; }

    /// <summary>OCR engine version stamped by the producer.</summary>
    public required string OcrEngineVersion { get; init; }

    /// <summary>Capture timestamp in 100ns ticks.</summary>
    public long Timestamp100ns { get; init; }

    /// <summary>Open-ended diagnostic metadata; clamped to known keys by <see cref="Create"/>.</summary>
    public System.Collections.Generic.IReadOnlyDictionary<string, string>? Metadata { get; init; }

    /// <summary>Creates an event with every field given explicitly.</summary>
    [System.Diagnostics.CodeAnalysis.SetsRequiredMembers]
    public OcrMatchCandidateDetected(
        System.DateTimeOffset occurredAt,
        System.Guid eventId,
        System.Guid? correlationId,
        System.Guid? causationId,
        int schemaVersion,
        GameSessionId sessionId,
        string gameId,
        string gameDisplayName,
        string gameMode,
        string mapName,
        DetectionConfidence confidence,
        int evidenceCount,
        System.Guid detectionGroupId,
        string strategyVersion,
        string ocrEngineVersion,
        long timestamp100ns,
        System.Collections.Generic.IReadOnlyDictionary<string, string> metadata)
        : base(occurredAt, eventId, correlationId, causationId, schemaVersion)
    {
        // This constructor assigns every field as given, with no clamping or checks; only Create
        // normalizes its input.
        this.SessionId = sessionId;
        this.GameId = gameId;
        this.GameDisplayName = gameDisplayName;
        this.GameMode = gameMode;
        this.MapName = mapName;
        this.Confidence = confidence;
        this.EvidenceCount = evidenceCount;
        this.DetectionGroupId = detectionGroupId;
        this.StrategyVersion = strategyVersion;
        this.OcrEngineVersion = ocrEngineVersion;
        this.Timestamp100ns = timestamp100ns;
        this.Metadata = metadata;
    }

    /// <summary>Builds an event with bookkeeping fields populated and metadata clamped.</summary>
    public static OcrMatchCandidateDetected Create(
        GameSessionId sessionId,
        string gameId,
        string? gameDisplayName,
        string? gameMode,
        string? mapName,
        DetectionConfidence confidence,
        int evidenceCount,
        System.Guid detectionGroupId,
        string strategyVersion,
        string ocrEngineVersion,
        long timestamp100ns,
        System.Collections.Generic.IReadOnlyDictionary<string, string>? metadata = null)
    {
        // GameId is the only argument checked for content; the other strings pass through as
        // given, and null display name, mode or map stay null.
        if (string.IsNullOrWhiteSpace(gameId))
            throw new System.ArgumentException("GameId cannot be null or whitespace", nameof(gameId));
        
        // A negative count is zeroed rather than rejected, so a producer bug yields an event with
        // zero evidence instead of an exception. For example, -2 becomes 0.
        if (evidenceCount < 0)
            evidenceCount = 0;
        
        // Negative tick values are zeroed the same way; 0 then stands for an unknown capture time
        // rather than a point before the epoch.
        if (timestamp100ns < 0)
            timestamp100ns = 0;

        // Only known metadata keys survive; anything else in the input is dropped here instead of
        // being stored on the event. The input may be null.
        var clamped = OcrMetadataKeys.ClampMetadata(metadata);

        // CorrelationId is set to the detection group id, so every event from one OCR sweep shares
        // a correlation id and consumers can group them without a separate lookup.
        return new OcrMatchCandidateDetected
        {
            SessionId = sessionId,
            GameId = gameId,
            GameDisplayName = gameDisplayName,
            GameMode = gameMode,
            MapName = mapName,
            Confidence = confidence,
            EvidenceCount = evidenceCount,
            DetectionGroupId = detectionGroupId,
            StrategyVersion = strategyVersion,
            OcrEngineVersion = ocrEngineVersion,
            Timestamp100ns = timestamp100ns,
            Metadata = clamped,
            CorrelationId = detectionGroupId
        };
    }
}
