namespace VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

/// <summary>
/// Aggregate diagnostic counters for a single video recording session.
///
/// All fields are per-session (no global state) so log consumers can
/// reconstruct timelines for multiple recordings running back-to-back.
/// </summary>
/// <param name="ConfiguredFps">Recording target frame rate.</param>
/// <param name="Codec">Codec used by the encoder.</param>
/// <param name="EncoderKind">
///   <c>"hardware"</c> or <c>"software"</c> — which encoder path was taken.
/// </param>
/// <param name="Resolution">
///   <c>"{Width}x{Height}"</c>, e.g. <c>"1920x1080"</c>.
/// </param>
/// <param name="Quality">Quality setting of the recording.</param>
/// <param name="FramesCaptured">Count of frames delivered by capture.</param>
/// <param name="FramesWritten">Count of frames written to the encoder (includes repeats).</param>
/// <param name="FramesDuplicated">Count of repeated frames written.</param>
/// <param name="FramesDroppedLate">Count of captured frames skipped because they arrived late.</param>
/// <param name="FramesDroppedStall">Count of captured frames skipped because of an encoder stall.</param>
/// <param name="EncoderRepeats">Count of repeat writes that reached the encoder.</param>
/// <param name="EncoderRepeatsDropped">Count of repeat writes that were dropped before the encoder.</param>
/// <param name="WallSeconds">Wall-clock duration of the recording in seconds.</param>
/// <param name="SteadyFramesWritten">Frames written that were not repeats.</param>
/// <param name="SteadyFramesDuplicated">Repeated frames written.</param>
/// <param name="SteadyFramesDroppedLate">Frames dropped because they arrived late.</param>
/// <param name="EncoderSlowLocks">Count of slow encoder lock acquisitions.</param>
/// <param name="EncoderRingFullTicks">Count of ticks on which the encoder ring was full.</param>
/// <param name="EncodeLatencyAvgMs">Average capture-to-encode latency in milliseconds.</param>
/// <param name="EncodeLatencyMaxMs">Maximum capture-to-encode latency in milliseconds.</param>
/// <param name="EncoderReadbackDeferred">Count of deferred encoder readbacks.</param>
/// <param name="EncoderDeviceLockMaxMs">Maximum encoder device-lock hold time in milliseconds.</param>
/// <param name="FramesCapturedHdr">Count of captured frames carrying HDR content.</param>
/// <param name="GpuBudgetMinMb">Minimum adapter memory budget observed during the recording session, in MB.</param>
/// <param name="GpuUsageMaxMb">Maximum adapter memory usage observed during the recording session, in MB.</param>
/// <param name="GpuOverBudgetSamples">Number of samples where memory usage exceeded the adapter budget.</param>
/// <param name="EncoderLockWaitAvgMs">Average time in milliseconds spent waiting on the encoder lock.</param>
/// <param name="Capture">
///   Optional capture-pipeline counters; null when not available.
/// </param>
public sealed record RecordingVideoStats(
    int ConfiguredFps,
    string Codec,
    string EncoderKind,
    string Resolution,
    string Quality,
    long FramesCaptured,
    long FramesWritten,
    long FramesDuplicated,
    long FramesDroppedLate,
    long FramesDroppedStall,
    long EncoderRepeats,
    long EncoderRepeatsDropped,
    double WallSeconds,
    long SteadyFramesWritten,
    long SteadyFramesDuplicated,
    long SteadyFramesDroppedLate,
    long EncoderSlowLocks = 0,
    long EncoderRingFullTicks = 0,
    double EncodeLatencyAvgMs = 0,
    double EncodeLatencyMaxMs = 0,
    long EncoderReadbackDeferred = 0,
    double EncoderDeviceLockMaxMs = 0,
    long FramesCapturedHdr = 0,
    double GpuBudgetMinMb = 0,
    double GpuUsageMaxMb = 0,
    int GpuOverBudgetSamples = 0,
    double EncoderLockWaitAvgMs = 0,
    Capture.Domain.Shared.CaptureCounters? Capture = null);
