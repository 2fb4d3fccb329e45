/*
 * Immutable snapshot of live recording counters: frames captured and dropped, frame rate, buffer
 * fill.
 */
namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

public sealed record RecordingLiveStats(
    long FramesCaptured,
    long FramesDropped,
    double CurrentFps,
    int BufferedFrames,
    double BufferUtilization);
