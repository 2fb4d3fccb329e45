/*
 * Immutable records that describe native encoder availability, a recording's temporary and final
 * file paths, encoder pipeline statistics, and the outcome reported when a recording stops.
 */
using System.Collections.Generic;
using VelveNo.Models;

namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

public sealed record NativeEncoderStatus(
    bool Available,
    bool DriverLoaded,
    string Detail,
    bool Av1Verified)
{
    /// <summary>
    /// Builds the unavailable case with no driver loaded and AV1 unverified, keeping only the
    /// supplied detail text.
    /// </summary>
    public static NativeEncoderStatus NoDriver(string detail) =>
        new(false, false, detail, false);
}

public sealed record RecordingPaths(
    string TempPath,
    string FinalPath);

/// <summary>
/// End-of-recording observability from the native encoder (cadence/latency/queue).
/// </summary>
public sealed record EncoderPipelineStats(
    long SlowLocks,
    double EncodeLatencyAvgMs,
    double EncodeLatencyMaxMs,
    long RingFullTicks,
    long ReadbackDeferred = 0,
    double DeviceLockMaxMs = 0,
    double LockWaitAvgMs = 0);

/// <summary>
/// Later members have defaults, so a result counts as playable, with no dropped frames, sidecar,
/// stats or failure text, unless these are passed.
/// </summary>
public sealed record RecordingStopResult(
    string FinalPath,
    List<string> SegmentPaths,
    long TotalBytesWritten,
    int FramesAttempted,
    long FramesDropped = 0,
    string? ControllerSidecarPath = null,
    RecordingVideoStats? VideoStats = null,
    bool VideoPlayable = true,
    string? VideoFailure = null);
