using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>
/// Starts, stops and reports recordings: one active recording per game session.
/// </summary>
public interface IRecordingOrchestrator
{
    Task<RecordingStartResult> StartRecordingAsync(
        GameSessionId sessionId,
        MatchId matchId,
        RecordingStartOptions? options = null,
        CancellationToken ct = default,
        string? triggeredBy = null);

    Task<RecordingResult> StopRecordingAsync(
        RecordingId recordingId,
        StopReason reason = StopReason.MatchEnded,
        TimeSpan? stopTimeout = null,
        CancellationToken ct = default);

    /// <summary>Waits for the stops still releasing the shared captures.</summary>
    Task WaitForStopsInProgressAsync(CancellationToken cancellationToken = default);

    bool IsRecording(GameSessionId sessionId);

    bool TryGetActiveRecording(GameSessionId sessionId, out RecordingId recordingId);

    RecordingStatus? GetStatus(RecordingId recordingId);

    Task<IReadOnlyList<RecordingStatus>> ListActiveAsync(CancellationToken cancellationToken = default);

    /// <summary>Stops every active recording and waits for their finalizations; returns how many were stopped.</summary>
    Task<int> StopAllAsync(StopReason reason = StopReason.Shutdown, CancellationToken cancellationToken = default);
}
