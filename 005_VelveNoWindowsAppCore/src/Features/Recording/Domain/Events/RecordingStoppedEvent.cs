namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;

using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Domain.Telemetry;

/// <summary>
/// Facts about the match captured at the moment of stop. Published via
/// <see cref="RecordingStoppedEvent.FactsAtStop"/> so handlers do not re-query them.
/// </summary>
public sealed record MatchFacts(
    string? Game,
    string? MapName,
    string? GameMode,
    string? MatchResult,
    int? TeamScore,
    int? OpposingTeamScore,
    string? LobbyType,
    string? ExternalMatchId,
    string? InputType,
    string? ControllerName,
    int? DurationMs,
    string? ModeId = null,
    DateTimeOffset? MatchEndedAtUtc = null,
    ScoreTimeline? ScoreTimeline = null,
    int? StartingSR = null,
    int? EndingSR = null,
    string? ModeVariant = null,
    string? PrivateGameCode = null,
    bool? EndedByHost = null,
    int? LobbyBots = null);

/// <param name="FinalPath">Final (combined, non-fragment) recording path. Nullable because a stop can be Failed/Discarded.</param>
/// <param name="RecordingSettingsJson">Serialized snapshot of the IRecordingSettings the recording used. Nullable for Failed/Discarded stops.</param>
public sealed record RecordingStoppedEvent(
    GameSessionId SessionId,
    MatchId MatchId,
    RecordingId RecordingId,
    TimeSpan Duration,
    long FramesRecorded,
    DateTimeOffset Timestamp,
    Guid EventId,
    string? FinalPath,
    string? RecordingSettingsJson,
    DateTimeOffset? StartTime,
    MatchFacts FactsAtStop,
    int Version = 1,
    Guid? CorrelationId = null,
    Guid? CausationId = null,
    IReadOnlyDictionary<string, string>? Meta = null)
    : RecordingEvent(SessionId, MatchId, Timestamp, EventId, Version, CorrelationId, CausationId, Meta)
{
    /// <summary>
    /// Which branch of the stop pipeline produced this event. Nullable; not set by the constructor.
    /// </summary>
    public StopReason? Reason { get; init; }

    /// <summary>
    /// Path of the file a Discarded branch deleted. MUST be null for the saved-match (combine)
    /// branch where <see cref="FinalPath"/> IS the saved file.
    /// </summary>
    public string? DiscardedPath { get; init; }

    /// <summary>Exception detail surfaced for user visibility when a finalisation/combine attempt failed outright.</summary>
    public string? FailureReason { get; init; }
}
