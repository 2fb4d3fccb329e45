/*
 * Immutable row holding one match's analysis request: its status, timestamps, error text and
 * optional match and attempt details.
 */
namespace VelveNo.Core.Interfaces;

/// <summary>
/// Every parameter after ErrorMessage has a default (null, or zero for AttemptCount), so callers
/// may omit them.
/// </summary>
public sealed record AnalysisQueueRow(
    int MatchId,
    Guid MatchGuid,
    string Status,
    DateTime? RequestedAtUtc,
    DateTime? CompletedAtUtc,
    string? ErrorMessage,
    DateTime? StartedAtUtc = null,
    string? Game = null,
    string? MapName = null,
    string? GameMode = null,
    string? MatchResult = null,
    DateTime? PlayedAtUtc = null,
    Guid? AttemptId = null,
    int AttemptCount = 0);
