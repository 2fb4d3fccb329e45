using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

/// <summary>Outcome returned from <see cref="IRecordingEngineSession.StopAsync"/>.</summary>
public sealed record RecordingResult
{
    /// <summary>Identifier of the recording.</summary>
    public required RecordingId RecordingId { get; init; }

    /// <summary>Absolute path of the final .mp4 / .mkv / .ts file after atomic move.</summary>
    public required string FinalPath { get; init; }

    /// <summary>Size of the final video file in bytes (0 if the file is absent).</summary>
    public required long FileSizeBytes { get; init; }

    /// <summary>Time the engine was actively running (paused intervals excluded).</summary>
    public required TimeSpan ActiveDuration { get; init; }

    /// <summary>Wall-clock time from start to stop, including pauses.</summary>
    public required TimeSpan WallDuration { get; init; }

    /// <summary>Total frames captured by the capture backend.</summary>
    public required long FramesCaptured { get; init; }

    /// <summary>Frames dropped because the ring buffer was full.</summary>
    public required long FramesDropped { get; init; }

    /// <summary>
    /// Average frames per second over the active recording interval.
    /// </summary>
    public required double AverageFps { get; init; }

    /// <summary><c>true</c> when recording completed without fatal errors.</summary>
    public required bool IsComplete { get; init; }

    /// <summary>
    /// Stable error code, e.g. <c>RECORDING.MP4_FINALIZE_FAILED</c>.
    /// <c>null</c> on success.
    /// </summary>
    public string? ErrorCode { get; init; }

    /// <summary>Human-readable description of the failure. <c>null</c> on success.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Terminal recording state at the moment <see cref="IRecordingEngineSession.StopAsync"/>
    /// returns: <see cref="RecordingState.Stopped"/> on success,
    /// <see cref="RecordingState.StoppedWithPartialFile"/> when the file was
    /// salvaged after a finalize failure, or <see cref="RecordingState.Failed"/>
    /// when nothing playable could be recovered.
    /// </summary>
    public RecordingState FinalState { get; init; }
}
