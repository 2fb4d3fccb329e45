using VelveNo.WindowsApp.Core.Features.MatchSession.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;

/// <summary>
/// Thread-safe immutable snapshot capture for async processing. Captured when the clip IS saved
/// (hot path is Snap + Post only), so there is no per-frame HandleFrame seam to render.
/// </summary>
public interface IMatchStateManager
{
    /// <summary>
    /// Captures a thread-safe immutable snapshot of match state (QPC-timestamped + stopwatch-resolved dates).
    /// </summary>
    MatchStateSnapshot TakeSnapshot(long qpcNow, long qpcFreq);

    /// <summary>
    /// Gets the current match state synchronously.
    /// </summary>
    MatchStateSnapshot GetCurrentState();

    /// <summary>
    /// Sets the game name; applies to the current in-progress match state.
    /// </summary>
    void SetGameName(string gameName);

    /// <summary>
    /// Marks a detected match start and binds the session-owned match identity paired with its
    /// capture-session identity. Match and session identities are paired, so the snapshot already
    /// carries the session; both fields resolve to the same non-sentinel, host-owned
    /// pair.
    /// </summary>
    void StartMatch(MatchId matchId, GameSessionId sessionId);

    /// <summary>
    /// Returns one coherent snapshot of a recorded match's native provider/OCR facts and seals it
    /// against later writes. The outcome Post before this seal reaches the service through
    /// the outcome pump; Post after it is rejected and unshippable.
    /// </summary>
    MatchStateSnapshot SealAndGetFacts(MatchId matchId, long qpcNow, long qpcFreq);

    /// <summary>
    /// Updates the input metadata for the in-progress match.
    /// Safe fire-and-forget; never throws.
    /// </summary>
    void SetInputMetadata(string inputType, string controllerName);

    /// <summary>
    /// Records duration in ms. Infrastructure duration computation is deleted, so this records
    /// what it is given; the host supplies the collector's duration and finalization corrects it
    /// post-stop via RecordingFinalizer-UpdateDuration.
    /// </summary>
    void SetDuration(int durationMs);

    /// <summary>
    /// Marks the recording's typed identity as stopped and clears its in-progress metadata. A
    /// mismatched recording identity does not stop the current recording row.
    /// </summary>
    void MarkRecordingStopped(MatchId recordingMatchId);

    /// <summary>
    /// Discards a match that was never recorded: lets that match start over as an automatic monitor capture,
    /// but only when the pending identity still matches. A manual disk-ask prompt must survive a later game
    /// exit so its asked window can still catch a clip that arrives after the game closes.
    /// </summary>
    void ReleaseUnrecordedMatch(MatchId matchId);
}
