using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// Pure resolution of one captured frame's time stamp — no WinRT calls, so the
/// resolution rules are unit-testable. A frame is stamped from its capture time, not its delivery.
/// </summary>
internal static class VideoTimeBase
{
    // A frame-capture stamp older than this at write time is reported as stale.
    internal const double StaleFirstFrameWarnMs = 100;

    // A compositor stamp ahead of the live QPC by at most this is a compositor lead.
    internal const double FutureStampToleranceMs = 17;

    /// <summary>Resolve one frame's (videoQpc, utcTicks) from its capture QPC and the live clock read taken
    /// right after the frame was written. Caller logs when <see cref="Stamp.IsStale"/>.</summary>
    /// <param name="frameCaptureQpc">Capture QPC of the frame; ≤ 0 = unreadable.</param>
    /// <param name="liveQpcAfterWrite">QueryPerformanceCounter read right after the frame was written.</param>
    /// <param name="liveUtcTicks">DateTime.UtcNow taken immediately after that read.</param>
    /// <param name="qpcFrequency">QueryPerformanceFrequency; counts per second.</param>
    internal static Stamp Resolve(long frameCaptureQpc, long liveQpcAfterWrite, long liveUtcTicks, long qpcFrequency)
    {
        if (qpcFrequency <= 0) throw new ArgumentOutOfRangeException(nameof(qpcFrequency));
        // Zero or negative stamps use the live pair unchanged, with an age of zero.
        if (frameCaptureQpc <= 0) // unreadable stamp — the live pair.
            return new(liveQpcAfterWrite, liveUtcTicks, StampSource.LiveQpcFallback, AgeMs: 0);

        // Positive means capture-to-write latency; e.g. at 10,000,000 counts/s, a 500,000 count
        // gap is 50 ms.
        var ageMs = (liveQpcAfterWrite - frameCaptureQpc) * 1000.0 / qpcFrequency; // + = capture-to-write latency

        // The clamped stamp keeps a negative age, which IsCompositorLead compares against the
        // tolerance.
        if (frameCaptureQpc > liveQpcAfterWrite) // clamp compositor-ahead-of-host stamps
            return new(liveQpcAfterWrite, liveUtcTicks, StampSource.FutureStampClampedToLive, ageMs);

        // The UTC companion is derived only from its pairing QPC.
        var stampUtc = liveUtcTicks - TimeUnits.QpcToHns(liveQpcAfterWrite - frameCaptureQpc, qpcFrequency);
        return new(frameCaptureQpc, stampUtc, StampSource.FrameCaptureQpc, ageMs);
    }

    internal const int ContentBaseSampleTarget = 120;     // rotation samples to take per pad
    internal const int ContentBaseMinSamples = 10;        // below this no content base is estimated

    /// <summary>Estimates the video content base as the median of
    /// <c>captureQpc − padIndex × periodQpcTicks</c> over the usable samples; <c>null</c> when fewer than
    /// <see cref="ContentBaseMinSamples"/> are usable.</summary>
    internal static long? EstimateContentBase(IReadOnlyList<(long PadIndex, long CaptureQpc)> samples, double periodQpcTicks)
    {
        ArgumentNullException.ThrowIfNull(samples);
        if (periodQpcTicks <= 0) throw new ArgumentOutOfRangeException(nameof(periodQpcTicks));

        var bases = new List<double>(samples.Count);
        foreach (var (padIndex, captureQpc) in samples)
        {
            // Unreadable capture stamps and negative pad indices are dropped before counting
            // toward the minimum.
            if (captureQpc > 0 && padIndex >= 0)
                bases.Add(captureQpc - padIndex * periodQpcTicks);
        }

        if (bases.Count < ContentBaseMinSamples) return null;

        // The median keeps a few delayed or early samples from pulling the estimate.
        bases.Sort();
        var mid = bases.Count / 2;
        // With an even count, the two middle values are averaged; e.g. bases 100 and 104 in the
        // middle give 102.
        var median = bases.Count % 2 == 1 ? bases[mid] : (bases[mid - 1] + bases[mid]) / 2.0;
        return (long)Math.Round(median);
    }

    internal readonly record struct Stamp(long VideoQpc, long UtcTicks, StampSource Source, double AgeMs)
    {
        /// <summary>
        /// Only stamps taken from the frame's own capture time can be stale; fallback and clamped
        /// stamps never are.
        /// </summary>
        public bool IsStale => Source == StampSource.FrameCaptureQpc && AgeMs > StaleFirstFrameWarnMs;

        /// <summary>
        /// True only when the compositor is ahead by no more than 17 ms; a larger lead is still
        /// clamped but is not counted as a lead.
        /// </summary>
        public bool IsCompositorLead => Source == StampSource.FutureStampClampedToLive && -AgeMs <= FutureStampToleranceMs;
    }

    internal enum StampSource
    {
        FrameCaptureQpc = 0,
        FutureStampClampedToLive = 1,
        LiveQpcFallback = 2,
    }
}
