/*
 * Immutable point-in-time view of one match: its identity, the detected map and mode with their
 * confidences, capture time as both a wall-clock time and a counter reading with its frequency,
 * outcome and rating fields, and lifecycle progress. Empty builds a baseline with no detection,
 * and HasDetectionData reports whether later snapshots hold real detection results.
 */
namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;

public sealed record MatchStateSnapshot(
    GameSessionId SessionId,
    MatchId MatchId,
    string Game,
    string GameMode,

    // Map
    string? MapName,
    string? ModeId,
    float MapConfidence,
    float ModeConfidence,
    string PolicyVersion,
    string? ExternalMatchId,
    long StateVersion,
    DateTimeOffset CapturedAtUtc,
    long CapturedAtQpc,
    long QpcFrequency,

    // Extended fields
    string? MatchResult,
    int? TeamScore,
    int? OpposingTeamScore,
    string? LobbyType,
    int? StartingSkillRating,
    int? EndingSkillRating,
    string? InputType,
    string? ControllerName,
    int? DurationMs,

    // Lifecycle
    MatchStateManager.MatchLifecycleState State,
    DateTimeOffset? StartedTime,
    DateTimeOffset? EndedTime,
    DateTimeOffset? LastSemanticUpdate,
    int DetectionCount,
    DetectionConfidence LastConfidence,
    ScoreTimeline? ScoreTimeline = null,
    string? ModeVariant = null,
    string? PrivateGameCode = null,
    bool? EndedByHost = null,
    int? LobbyBots = null)
{
    /// <summary>
    /// Baseline for a new match: version 0, Pending state, zero confidences, the "unknown" and
    /// "none" placeholders, and null for every optional field, so HasDetectionData is false.
    /// </summary>
    public static MatchStateSnapshot Empty(GameSessionId sessionId, MatchId matchId, string game, long qpcT0, long qpcFreq, DateTimeOffset capturedAtUtc) =>
        new(
            SessionId: sessionId,
            MatchId: matchId,
            Game: game,
            GameMode: "unknown",
            MapName: null,
            ModeId: null,
            MapConfidence: 0f,
            ModeConfidence: 0f,
            PolicyVersion: "none",
            ExternalMatchId: null,
            StateVersion: 0,
            CapturedAtUtc: capturedAtUtc,
            CapturedAtQpc: qpcT0,
            QpcFrequency: qpcFreq,
            MatchResult: null,
            TeamScore: null,
            OpposingTeamScore: null,
            LobbyType: null,
            StartingSkillRating: null,
            EndingSkillRating: null,
            InputType: null,
            ControllerName: null,
            DurationMs: null,
            State: MatchStateManager.MatchLifecycleState.Pending,
            StartedTime: null,
            EndedTime: null,
            LastSemanticUpdate: null,
            DetectionCount: 0,
            LastConfidence: new DetectionConfidence(0f));

    /// <summary>
    /// Needs a version above 0 plus a map name or a non-placeholder mode; version 3 with null map
    /// and "unknown" gives false, while "ranked" gives true. The comparison is ordinal, so
    /// "Unknown" counts as detected.
    /// </summary>
    public bool HasDetectionData => StateVersion > 0 && (MapName is not null || GameMode != "unknown");
}
