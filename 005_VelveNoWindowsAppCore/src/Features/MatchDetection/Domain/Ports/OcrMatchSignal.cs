using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Domain signal produced by a game strategy when OCR evidence indicates a match event.
/// Carries all information needed to build a deterministic event ID and DetectionProvenance.
/// This is a domain type — it does NOT cross the IPC boundary.
/// </summary>
/// <param name="GameMode">
/// Normalized game mode name (e.g., "valorant-standard").
/// </param>
/// <param name="MapName">
/// Normalized map name. Empty string if map was not OCR'd.
/// </param>
/// <param name="Confidence">
/// Aggregate confidence of this detection (0.0–1.0).
/// </param>
/// <param name="EvidenceCount">
/// Number of OCR tokens that independently confirmed the match.
/// </param>
/// <param name="PrimaryRule">
/// Human-readable description of the primary detection rule that matched.
/// </param>
/// <param name="PrimaryRuleVersion">
/// Version of the primary detection rule (from strategy's manifest).
/// </param>
/// <param name="MatchedTokens">
/// OCR tokens that contributed to this detection (the evidence used).
/// </param>
/// <param name="SnapshotTimestamp100ns">
/// QPC timestamp (100ns units) of the frame that produced this signal.
/// </param>
/// <param name="DetectionGroupId">
/// UUID v4 that group-links start + end events from the same detection run.
/// </param>
/// <param name="StrategyVersion">
/// Version of the detection strategy that produced this signal.
/// </param>
/// <param name="RoiSetId">
/// Identifier of the ROI set used for OCR extraction.
/// </param>
/// <param name="Metadata">
/// Optional recovered game context metadata.
/// </param>
public sealed record OcrMatchSignal(
    string GameMode,
    string MapName,
    DetectionConfidence Confidence,
    int EvidenceCount,
    string PrimaryRule,
    string PrimaryRuleVersion,
    IReadOnlyList<string> MatchedTokens,
    long SnapshotTimestamp100ns,
    Guid DetectionGroupId,
    string StrategyVersion,
    string RoiSetId,
    IReadOnlyDictionary<string, string>? Metadata);
