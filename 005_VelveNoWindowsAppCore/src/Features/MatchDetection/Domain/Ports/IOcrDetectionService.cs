using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Result of OCR detection for a single frame.
/// </summary>
/// <param name="RegionResults">Per-region results (RegionId -> result). Never null.</param>
/// <param name="SnapshotTimestamp100ns">Timestamp of the snapshot in 100-nanosecond units.</param>
/// <param name="ProcessingTime">Processing time for the detection.</param>
/// <param name="DiagnosticInfo">Diagnostic information (JSON for diagnostics overlay).</param>
/// <param name="Error">Error information if OCR failed.</param>
/// <param name="Metadata">Optional freeform detector metadata (diagnostic/shadow stamps; stratum-2 free).</param>
public sealed record OcrDetectionResult(
    IReadOnlyDictionary<string, OcrRegionResult> RegionResults,
    long SnapshotTimestamp100ns,
    TimeSpan ProcessingTime,
    string DiagnosticInfo,
    OcrErrorInfo? Error = null,
    IReadOnlyDictionary<string, string>? Metadata = null);

/// <summary>
/// Result for a single OCR region.
/// </summary>
/// <param name="RegionId">Identifier of the region.</param>
/// <param name="Text">Detected text (raw OCR output).</param>
/// <param name="Confidence">Confidence score (0.0 - 1.0).</param>
/// <param name="Tokens">Tokenized words/characters.</param>
/// <param name="TokenConfidences">Per-token confidence scores.</param>
public sealed record OcrRegionResult(
    string RegionId,
    string Text,
    float Confidence,
    IReadOnlyList<string> Tokens,
    IReadOnlyDictionary<string, float>? TokenConfidences = null);

/// <summary>
/// OCR error information.
/// </summary>
/// <param name="Type">Error classification.</param>
/// <param name="RegionId">Offending region (null if global).</param>
/// <param name="Message">Human-readable summary (sanitized).</param>
/// <param name="Details">Structured details (diagnostics overlay).</param>
public sealed record OcrErrorInfo(
    OcrErrorType Type,
    string? RegionId,
    string Message,
    string? Details);

/// <summary>
/// Per-tick OCR execution plan (CLONED from the frozen catalog on the hot path — NO file IO, NO filtering, 0 GC).
/// </summary>
/// <param name="RoiSetId">ROI-set id (stamped end-to-end).</param>
/// <param name="Regions">The OCR windows to capture (ordered; text order = pixel order).</param>
public sealed record OcrRegionPlan(string RoiSetId, IReadOnlyList<OcrRegion> Regions)
{
    /// <summary>Canonical-catalog identity (schema-v1 provenance).</summary>
    public string CanonicalId { get; init; } = RoiSetId;

    /// <summary>Gates the plan applies to.</summary>
    public IReadOnlyList<string> Tags { get; init; }

    /// <summary>Empty plan (detector inactive / never called before arm).</summary>
    public static readonly OcrRegionPlan Empty = new("empty", Array.Empty<OcrRegion>());
}

/// <summary>
/// Emitted when the effective sampling rate drops below the target for a sustained interval (distinguishable
/// from a natural encounter gap). Written to the event log and wired to the Host-Health overlay.
/// </summary>
/// <param name="IncidentId">Degradation incident id (mintable post-exit).</param>
/// <param name="SessionId">Session id.</param>
/// <param name="Reason">Degradation classification.</param>
/// <param name="TargetFps">Target sampling rate.</param>
/// <param name="ActualFps">Actual observed rate at emission.</param>
/// <param name="FramesProcessed">Frames processed so far.</param>
/// <param name="Timestamp">Timestamp of the degradation event.</param>
public sealed record SamplingDegradation(
    Guid IncidentId,
    GameSessionId SessionId,
    VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models.DegradationReason Reason,
    double TargetFps,
    double ActualFps,
    long FramesProcessed,
    DateTimeOffset Timestamp);
