/*
 * Immutable snapshot of one recording's progress, tying its recording, session and match IDs to
 * its state, elapsed times, frame and byte counters, buffer load and optional error details. As a
 * record it compares by value, and every member except the two error fields and LastUpdated must
 * be set in the initializer that builds it.
 */
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;

public sealed record RecordingStatus
{
    public required RecordingId RecordingId { get; init; }

    public required GameSessionId SessionId { get; init; }

    public required MatchId MatchId { get; init; }

    public required RecordingState State { get; init; }

    /// <summary>Time spent actively recording.</summary>
    public required TimeSpan ActiveElapsed { get; init; }

    /// <summary>Total wall-clock time.</summary>
    public required TimeSpan WallElapsed { get; init; }

    public required long FramesCaptured { get; init; }

    public required long FramesDropped { get; init; }

    public required long BytesWritten { get; init; }

    /// <summary>Current frames/sec.</summary>
    public required double CurrentFps { get; init; }

    public required int BufferedFrames { get; init; }

    public required double BufferUtilization { get; init; }

    public string? ErrorCode { get; init; }

    public string? ErrorMessage { get; init; }

    /// <summary>
    /// Not required, so it stays at default(DateTimeOffset) when the builder leaves it out.
    /// </summary>
    public DateTimeOffset LastUpdated { get; init; }
}
