using VelveNo.WindowsApp.Core.Shared.Domain;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;

/// <summary>
/// Fired when a match end is detected.
/// </summary>
/// <param name="SessionId">The session identifier.</param>
/// <param name="GameId">The game id.</param>
/// <param name="MatchResult">The detected match result.</param>
/// <param name="FinalScore">The final score string, e.g. "13-7".</param>
/// <param name="MatchDuration">The match duration, if it could be computed.</param>
/// <param name="PlayerStats">The parsed per-player stats.</param>
/// <param name="Mvp">The MVP name, if present.</param>
/// <param name="Confidence">The combined confidence (0–1).</param>
/// <param name="SnapshotTimestampTicks">The snapshot timestamp ticks.</param>
/// <param name="PolicyVersion">The policy version.</param>
/// <param name="StrategyVersion">The strategy version.</param>
/// <param name="RoiSetId">The ROI set id.</param>
/// <param name="DetectionRegions">The detection regions that fired.</param>
/// <param name="RawText">The raw OCR texts.</param>
/// <param name="Metadata">Any additional metadata.</param>
public sealed record MatchEndDetectedPending(
    GameSessionId SessionId,
    string GameId,
    string MatchResult,
    string FinalScore,
    TimeSpan? MatchDuration,
    IReadOnlyDictionary<string, string> PlayerStats,
    string? Mvp,
    double Confidence,
    long SnapshotTimestampTicks,
    string PolicyVersion,
    string StrategyVersion,
    string RoiSetId,
    IReadOnlyList<string> DetectionRegions,
    IReadOnlyDictionary<string, string> RawText,
    IReadOnlyDictionary<string, string> Metadata) : DomainEvent;

/// <summary>
/// Domain event dispatched when a semantic event is detected within a gaming session.
/// </summary>
public sealed record SemanticEventDetected : DomainEvent
{
    /// <summary>
    /// Creates a SemanticEventDetected from an evaluation result.
    /// </summary>
    public static SemanticEventDetected FromEvaluationResult(
        string sessionId,
        string eventId,
        string name,
        string category,
        float score,
        IReadOnlyDictionary<string, string>? data,
        string policyVersion,
        DateTimeOffset timestamp,
        long frameTicks100ns,
        int priority = 0,
        bool immediate = false) =>
        new()
        {
            SessionId = sessionId,
            SemanticType = eventId,
            Name = name,
            Category = category,
            Score = score,
            Data = data ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase),
            PolicyVersion = policyVersion,
            Timestamp = timestamp,
            FrameTicks100ns = frameTicks100ns,
            Priority = priority,
            Immediate = immediate,
        };

    /// <summary>
    /// Unique identifier of the semantic event type (e.g., "kill_streak_detected").
    /// </summary>
    public required string SemanticType { get; init; }

    /// <summary>
    /// Session identifier that triggered this event.
    /// </summary>
    public required string SessionId { get; init; }

    /// <summary>
    /// Normalized confidence score (0.0 to 1.0).
    /// </summary>
    public float Score { get; init; }

    /// <summary>
    /// Structured payload describing what happened (e.g., {"killer":"A","victim":"B"}).
    /// </summary>
    public IReadOnlyDictionary<string, string> Data { get; init; }
        = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Timestamp of the event.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// Raw frame timestamp for reproducibility.
    /// </summary>
    public long FrameTicks100ns { get; init; }

    /// <summary>
    /// Semantic policy version that produced this event.
    /// </summary>
    public string? PolicyVersion { get; init; }

    /// <summary>
    /// Priority of the event (higher = more prominent on board).
    /// </summary>
    public int Priority { get; init; }

    /// <summary>
    /// Whether this event should be queued for immediate upload.
    /// </summary>
    public bool Immediate { get; init; }

    /// <summary>
    /// Human-readable name of the semantic event.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Category grouping the event (e.g., "combat", "economy", "team").
    /// </summary>
    public string? Category { get; init; }
}
