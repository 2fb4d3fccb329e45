/*
 * Records an OCR-based match-end candidate for a game session as an immutable domain event.
 * Callers normally build it with Create, which rejects a blank game id, raises negative evidence
 * counts and timestamps to zero, filters metadata through OcrMetadataKeys.ClampMetadata, and
 * reuses the detection group id as the correlation id. The parameterless constructor stamps the
 * current schema version. The full constructor instead takes every base value, including the
 * schema version, from the caller. ToString and PrintMembers write the base members first, then
 * each property in declaration order.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;

using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

public sealed record OcrMatchEndCandidateDetected : DomainEvent
{
    /// <summary>
    /// Written by the parameterless constructor and therefore by Create; the full constructor
    /// ignores it and uses the caller's schemaVersion.
    /// </summary>
    private const int CurrentSchema = 1;

    public required GameSessionId SessionId { get; init; }
    public required string GameId { get; init; }
    public string? GameDisplayName { get; init; }
    public required OcrEndReason EndReason { get; init; }
    public required DetectionConfidence Confidence { get; init; }
    public int EvidenceCount { get; init; }
    public required Guid DetectionGroupId { get; init; }
    public required string StrategyVersion { get; init; }
    public required string OcrEngineVersion { get; init; }
    public long Timestamp100ns { get; init; }
    public IReadOnlyDictionary<string, string>? Metadata { get; init; }

    public OcrMatchEndCandidateDetected() : base()
    {
        SchemaVersion = CurrentSchema;
    }

    /// <summary>
    /// Tells the compiler that this constructor assigns every required property, so callers can use
    /// it without an object initializer.
    /// </summary>
    [SetsRequiredMembers]
    public OcrMatchEndCandidateDetected(
        DateTimeOffset occurredAt,
        Guid eventId,
        Guid? correlationId,
        Guid? causationId,
        int schemaVersion,
        GameSessionId sessionId,
        string gameId,
        string? gameDisplayName,
        OcrEndReason endReason,
        DetectionConfidence confidence,
        int evidenceCount,
        Guid detectionGroupId,
        string strategyVersion,
        string ocrEngineVersion,
        long timestamp100ns,
        IReadOnlyDictionary<string, string>? metadata)
        : base(occurredAt, eventId, correlationId, causationId, schemaVersion)
    {
        SessionId = sessionId;
        GameId = gameId;
        GameDisplayName = gameDisplayName;
        EndReason = endReason;
        Confidence = confidence;
        EvidenceCount = evidenceCount;
        DetectionGroupId = detectionGroupId;
        StrategyVersion = strategyVersion;
        OcrEngineVersion = ocrEngineVersion;
        Timestamp100ns = timestamp100ns;
        Metadata = metadata;
    }

    public static OcrMatchEndCandidateDetected Create(
        GameSessionId sessionId,
        string gameId,
        string? gameDisplayName,
        OcrEndReason endReason,
        DetectionConfidence confidence,
        int evidenceCount,
        Guid detectionGroupId,
        string strategyVersion,
        string ocrEngineVersion,
        long timestamp100ns,
        IReadOnlyDictionary<string, string>? metadata = null)
    {
        // Only the game id is checked; strategy and engine version strings pass through
        // unvalidated.
        if (string.IsNullOrWhiteSpace(gameId))
            throw new ArgumentException("GameId cannot be null or whitespace", nameof(gameId));

        // Out-of-range counts are corrected rather than rejected, so an input of -3 is stored as
        // 0.
        if (evidenceCount < 0)
            evidenceCount = 0;

        if (timestamp100ns < 0)
            timestamp100ns = 0;

        // Keeps only keys from the known vocabulary, up to ten entries, so a 12-entry dictionary
        // with one unknown key keeps at most ten of the eleven known ones. An empty or fully
        // filtered dictionary becomes null.
        IReadOnlyDictionary<string, string>? bounded = OcrMetadataKeys.ClampMetadata(metadata);

        // The initializer runs the parameterless constructor, so SchemaVersion is the current
        // schema. CorrelationId is set from detectionGroupId, so every event built for one
        // detection group shares a correlation id.
        return new OcrMatchEndCandidateDetected
        {
            SessionId = sessionId,
            GameId = gameId,
            GameDisplayName = gameDisplayName,
            EndReason = endReason,
            Confidence = confidence,
            EvidenceCount = evidenceCount,
            DetectionGroupId = detectionGroupId,
            StrategyVersion = strategyVersion,
            OcrEngineVersion = ocrEngineVersion,
            Timestamp100ns = timestamp100ns,
            Metadata = bounded,
            CorrelationId = detectionGroupId
        };
    }

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append("OcrMatchEndCandidateDetected");
        sb.Append(" { ");
        if (PrintMembers(sb)) sb.Append(' ');
        sb.Append('}');
        return sb.ToString();
    }

    protected override bool PrintMembers(StringBuilder builder)
    {
        if (base.PrintMembers(builder)) builder.Append(", ");
        builder.Append("SessionId = ");
        builder.Append(SessionId.ToString());
        builder.Append(", GameId = ");
        builder.Append(GameId);
        builder.Append(", GameDisplayName = ");
        builder.Append(GameDisplayName);
        builder.Append(", EndReason = ");
        builder.Append(EndReason.ToString());
        builder.Append(", Confidence = ");
        builder.Append(Confidence.ToString());
        builder.Append(", EvidenceCount = ");
        builder.Append(EvidenceCount.ToString());
        builder.Append(", DetectionGroupId = ");
        builder.Append(DetectionGroupId.ToString());
        builder.Append(", StrategyVersion = ");
        builder.Append(StrategyVersion);
        builder.Append(", OcrEngineVersion = ");
        builder.Append(OcrEngineVersion);
        builder.Append(", Timestamp100ns = ");
        builder.Append(Timestamp100ns.ToString());
        builder.Append(", Metadata = ");
        // Append(object) writes the dictionary's ToString result, which is its type name rather
        // than its entries, and writes nothing when Metadata is null.
        builder.Append(Metadata);
        return true;
    }
}
