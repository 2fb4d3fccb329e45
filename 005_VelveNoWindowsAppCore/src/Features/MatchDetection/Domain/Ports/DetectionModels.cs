using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// IOcrDetectionPort.cs
///
/// Purpose:
/// - Định nghĩa cổng giao tiếp cho việc nhận dạng văn bản qua OCR trong MatchDetection.
/// - Hỗ trợ cả xử lý đơn lẻ và theo lô.
/// </summary>
public interface IOcrDetectionPort
{
    /// <summary>Identifier name of the OCR engine.</summary>
    string EngineId { get; }

    /// <summary>Version information of the engine.</summary>
    string EngineVersion { get; }

    /// <summary>Model details used (name, version). Null if unknown.</summary>
    (string Name, string Version)? Model { get; }

    /// <summary>
    /// Single-snapshot detection. The default DetectBatchAsync builds on this member, so an
    /// implementer only has to supply this one.
    /// </summary>
    Task<OcrDetectionResult> DetectAsync(
        OcrSnapshot snapshot,
        IReadOnlyList<OcrRegion> regions,
        CancellationToken ct = default);

    /// <summary>
    /// Batch detection: xử lý tuần tự từng snapshot trong lô.
    /// </summary>
    public async Task<IReadOnlyList<OcrDetectionResult>> DetectBatchAsync(
        IReadOnlyList<(OcrSnapshot Snapshot, IReadOnlyList<OcrRegion> Regions)> batch,
        CancellationToken ct = default)
    {
        // Results come back in the same order as the batch, one per item. An empty batch returns
        // an empty list without calling DetectAsync.
        var results = new List<OcrDetectionResult>(batch.Count);
        foreach (var (snapshot, regions) in batch)
        {
            // Cancellation is checked before each item, so a cancel between snapshots stops the
            // batch even if DetectAsync ignores the token.
            ct.ThrowIfCancellationRequested();
            // Snapshots are awaited one at a time, never concurrently, so an engine need not be
            // thread-safe for batch use. The first exception stops the batch and the results
            // gathered so far are discarded.
            var result = await DetectAsync(snapshot, regions, ct);
            results.Add(result);
        }
        return results;
    }
}

/// <summary>
/// Tín hiệu kết thúc trận được phát hiện qua OCR.
/// </summary>
public sealed record OcrEndSignal(
    OcrEndReason Reason,
    // ---- Confidence & Evidence ----
    DetectionConfidence Confidence,
    int EvidenceCount,
    string PrimaryRule,
    string PrimaryRuleVersion,
    IReadOnlyList<string> MatchedTokens,

    // ---- Correlation & Traceability ----
    long SnapshotTimestamp100ns,
    Guid DetectionGroupId,
    string StrategyVersion,
    string RoiSetId,

    // ---- Metadata (Debug & Enrichment) ----
    IReadOnlyDictionary<string, string> Metadata
);
/// <summary>
/// Runtime-tunable parameters for detection logic.
/// </summary>
public sealed record DetectionPolicy(
    float StartConfidenceThreshold = 0.75f,
    float EndConfidenceThreshold = 0.75f,
    int MinEvidenceCount = 1,
    TimeSpan? DetectionTimeout = null // Default: none
);
