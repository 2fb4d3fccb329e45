using System;
using System.Collections.Generic;
using System.Text.Json;

namespace VelveNo.Models.DTO.Admin;

/// <summary>One corpus upload's scoping context: the match's game,
/// lobby, map, source and segment details.</summary>
public sealed record CorpusMatchRequest(
    string PlayerKey,
    string Game,
    string LobbyType,
    string? ModeId,
    string? GameMode,
    string? MapName,
    DateTime StartTimeUtc,
    int? DurationMs,
    string? MatchResult,
    string? SourceUrl,
    string? SourceVideoId,
    int SegmentIndex,
    double? SegmentStartSeconds,
    double? SegmentEndSeconds,
    bool IsEditedUpload,
    JsonElement? Evidence);

/// <summary>
/// Identifies the stored match and its user; Created tells a new match from a re-used one.
/// </summary>
public sealed record CorpusMatchResponse(
    Guid MatchGuid,
    string PlayerKey,
    Guid UserGuid,
    string TierId,
    // True when this call created the match; false when re-used.
    bool Created);

/// <summary>
/// Carries the upload token together with the UTC moment it stops being valid.
/// </summary>
public sealed record CorpusUploadTokenResponse(
    string Token,
    DateTime ExpiresAtUtc);

/// <summary>
/// Analysis status for a match, including the roles of its uploads and whether sending to the queue
/// failed.
/// </summary>
public sealed record CorpusAnalysisResponse(
    string Status,
    IReadOnlyList<string> UploadRoles,
    bool QueueSendFailed);
