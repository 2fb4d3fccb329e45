using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;

namespace VelveNo.WindowsApp.Core.Shared.Diagnostics;

/// <summary>
/// Recording invariants derived from a finished sidecar. <b>Pure</b>: it does no I/O and touches neither the
/// clock nor the game API.
///
/// Encoder repeats carry undelivered ticks forward, so "fps" means two different things. Health is judged on
/// the producer's distinct share, with the repeats subtracted. Below <see cref="MinWallSeconds"/> the run is
/// <i>indeterminate</i> and never falsely unhealthy. Distinct and late counts use the <b>post-encoder steady
/// frames</b> when those were recorded. The late and ring-full budgets are shares of frames, so they hold at
/// any run length.
/// </summary>
public static class RecordingHealth
{
    /// <summary>Below this the run is indeterminate. This keeps intended short runs from being flagged.</summary>
    public const double MinWallSeconds = 30;

    /// <summary>Allowed drift between the realized wall time and the runtime measured from the file.</summary>
    public const double MaxTimelineDrift = 0.02;

    /// <summary>Below this producer distinct share of frames, the encoder pipeline is starving.</summary>
    public const double MinDistinctShare = 0.75;

    /// <summary>Allowed share of committed frames that were dropped late.</summary>
    public const double MaxLateShare = 0.05;

    /// <summary>Allowed share of written frames that hit a full ring.</summary>
    public const double MaxRingFullShare = 0.02;

    /// <param name="fileSeconds">Container duration in seconds, or <c>null</c> when not measured.</param>
    public static Result Evaluate(RecordingVideoStats stats, double? fileSeconds)
    {
        // Clamped to at least 1 so a zero or negative configured rate cannot zero out the distinct
        // fps or the capture-limit thresholds.
        var fps = Math.Max(1, stats.ConfiguredFps);
        var wall = stats.WallSeconds;

        // Encoder repeats carry a stale frame across ticks where nothing was handed over. That content is not distinct.
        var distinctFrames = Math.Max(0, stats.FramesWritten - stats.FramesDuplicated);
        // Any recorded steady frame switches both the late share and the distinct share to the
        // steady counters, so the two are always judged on the same stream.
        var steady = stats.SteadyFramesWritten > 0;
        var committed = steady
            ? stats.SteadyFramesWritten + stats.SteadyFramesDroppedLate
            : stats.FramesWritten + stats.FramesDroppedLate;
        // Late share is dropped-late over written plus dropped-late. For example 950 written and
        // 50 late gives 50 / 1000 = 5%, which is exactly at the budget and still passes.
        var lateShare = committed > 0 ? (double)(steady ? stats.SteadyFramesDroppedLate : stats.FramesDroppedLate) / committed : 0;

        // Prefer the steady-stream dup/late counters. Older rows without steady counters fall back to the raw encoder counts.
        var distinctDenominator = steady
            ? (double)Math.Max(1L, stats.SteadyFramesWritten)
            : (double)Math.Max(1L, stats.FramesWritten);
        var distinctNumerator = steady
            ? (double)Math.Max(0L, stats.SteadyFramesWritten - stats.SteadyFramesDuplicated)
            : (double)distinctFrames;
        // The denominator is clamped to 1, so a run with no written frames yields a share of 0
        // rather than a division by zero.
        var distinctShare = distinctNumerator / distinctDenominator;
        var attempted = stats.FramesWritten + stats.FramesDroppedStall;
        // Repeats are measured against written plus stall-filled frames and capped at 1, so the
        // subtraction below can never push the producer share more than one whole share down.
        var repeatShare = attempted > 0 ? Math.Min(1d, Math.Max(0, stats.EncoderRepeats) / (double)attempted) : 0d;
        // Example: a distinct share of 0.9 with 1,000 repeats over 10,000 attempted frames gives
        // 0.9 - 0.1 = 0.8, which is 48.0 fps at a configured 60.
        var producerShare = Math.Max(0d, distinctShare - repeatShare);
        var distinctFps = wall > 0 ? Math.Round(producerShare * fps, 1) : (double?)null;

        // WGC delivery counters are used only when capture never started more than once. A
        // restarted capture resets pacing, so its delivery rate and gap bins would mix sessions.
        var capture = stats.Capture is { CaptureStarts: 0 } counters ? counters : (CaptureCounters?)null;
        var deliveredFps = capture is { } delivered && wall > 0 ? Math.Round(delivered.FramesDelivered / wall, 1) : (double?)null;
        var gaps = capture?.Gaps ?? 0;

        var context = new Dictionary<string, object>
        {
            ["configured_fps"] = stats.ConfiguredFps,
            ["codec"] = stats.Codec,
            ["encoder"] = stats.EncoderKind,
            ["resolution"] = stats.Resolution,
            ["quality"] = stats.Quality,
            ["wall_seconds"] = Math.Round(wall, 2),
            ["file_seconds"] = fileSeconds is { } fs ? Math.Round(fs, 2) : (object?)null,
            ["frames_captured"] = stats.FramesCaptured,
            ["frames_written"] = stats.FramesWritten,
            ["frames_duplicated"] = stats.FramesDuplicated,
            ["frames_late"] = stats.FramesDroppedLate,
            ["frames_stall_filled"] = stats.FramesDroppedStall,
            ["encoder_repeats"] = stats.EncoderRepeats,
            ["encoder_repeats_dropped"] = stats.EncoderRepeatsDropped,
            ["captured_fps"] = wall > 0 ? Math.Round(stats.FramesCaptured / wall, 1) : (object?)null,
            ["written_fps"] = wall > 0 ? Math.Round(stats.FramesWritten / wall, 1) : (object?)null,
            ["distinct_fps"] = distinctFps,
            ["encoder_repeat_pct"] = Math.Round(repeatShare * 100, 1),
            ["late_pct"] = Math.Round(lateShare * 100, 1),
            ["encoder_slow_locks"] = stats.EncoderSlowLocks,
            ["encoder_ring_full_ticks"] = stats.EncoderRingFullTicks,
            ["encode_latency_avg_ms"] = Math.Round(stats.EncodeLatencyAvgMs, 1),
            ["encode_latency_max_ms"] = Math.Round(stats.EncodeLatencyMaxMs, 1),
            ["encoder_lock_wait_avg_ms"] = Math.Round(stats.EncoderLockWaitAvgMs, 2),
            ["encoder_readback_deferred"] = stats.EncoderReadbackDeferred,
            ["encoder_device_lock_max_ms"] = Math.Round(stats.EncoderDeviceLockMaxMs, 1),
            // 10-bit capture visibility.
            ["frames_captured_hdr"] = stats.FramesCapturedHdr,
            // GPU VRAM budget: the minimum budget, the peak usage and the samples that went over budget.
            ["gpu_budget_min_mb"] = Math.Round(stats.GpuBudgetMinMb),
            ["gpu_usage_max_mb"] = Math.Round(stats.GpuUsageMaxMb),
            ["gpu_over_budget_samples"] = stats.GpuOverBudgetSamples,
            // WGC delivery rate vs configured: game-limited (frames not returned) vs capture-limited (ring drops).
            ["wgc_frames_delivered"] = capture?.FramesDelivered,
            ["wgc_frames_skipped_for_rate"] = capture?.FramesSkippedForRate,
            ["wgc_pool_empty"] = capture?.PoolEmpty,
            ["wgc_min_update_interval_ms"] = capture is { } mu ? Math.Round(mu.MinUpdateIntervalMs, 2) : null,
            ["wgc_delivered_fps"] = deliveredFps,
            // Histogram bins are normalized to 0-100 so rows compare across run lengths.
            ["wgc_gap_1_pct"] = GapPct(capture?.Gap1, gaps),
            ["wgc_gap_2_pct"] = GapPct(capture?.Gap2, gaps),
            ["wgc_gap_3_pct"] = GapPct(capture?.Gap3, gaps),
            ["wgc_gap_4plus_pct"] = GapPct(capture?.Gap4Plus, gaps),
            ["wgc_gap_period_hz"] = capture?.GapPeriodHz,
            ["capture_restarts"] = stats.Capture?.CaptureStarts,
            ["ring_frames_copied"] = stats.Capture?.RingFramesCopied,
            ["ring_dropped_no_free_slot"] = stats.Capture?.RingDroppedNoFreeSlot,
            ["capture_limited_by"] = CaptureLimitedBy(deliveredFps, distinctFps, stats.Capture?.RingDroppedNoFreeSlot, fps),
        };

        // The context is filled before the short-run return so that indeterminate runs still carry
        // every counter into diagnostics.
        var issues = new List<string>();
        if (wall < MinWallSeconds)
        {
            return new Result(issues, context); // indeterminate, not unhealthy
        }

        // Drift needs a positive file duration. Wall is already at least MinWallSeconds here, so
        // the division is safe. Example: 61.5 s of file over 60 s of wall is +2.5%, which is
        // flagged.
        if (fileSeconds is > 0)
        {
            var drift = (fileSeconds.Value - wall) / wall;
            context["timeline_drift_pct"] = Math.Round(drift * 100, 1);
            if (Math.Abs(drift) > MaxTimelineDrift)
            {
                issues.Add("timeline-drift");
            }
        }

        if (producerShare < MinDistinctShare)
        {
            issues.Add("low-distinct-fps");
        }

        if (lateShare > MaxLateShare)
        {
            issues.Add("late-frames");
        }

        // The ring-full budget is a share of written frames, so a zero-frame run skips the check
        // instead of dividing by zero.
        if (stats.FramesWritten > 0 && stats.EncoderRingFullTicks / (double)stats.FramesWritten > MaxRingFullShare)
        {
            issues.Add("encoder-lagging");
        }

        return new Result(issues, context);

    }

    /// <summary>
    /// Names what limited a short window. It returns <c>capture</c> for ring overflow or slow WGC pacing, and
    /// <c>none</c> when the distinct rate already reaches the configured rate. It returns <c>game</c> when WGC
    /// delivers about as many frames as stay distinct, and <c>unknown</c> otherwise. It returns <c>null</c> when
    /// an input is missing.
    /// </summary>
    public static string? CaptureLimitedBy(double? deliveredFps, double? distinctFps, long? ringDroppedNoFreeSlot, int configuredFps)
    {
        // Any missing input returns null, which keeps runs with restarted capture or no wall time
        // from getting a verdict.
        if (deliveredFps is not { } sourceFps || distinctFps is not { } distinctFpsNumber || ringDroppedNoFreeSlot is not { } overflowDrops)
        {
            return null;
        }

        // Any frame dropped for lack of a free ring slot decides the result ahead of the rate
        // comparisons.
        if (overflowDrops > 0)
        {
            return "capture";
        }

        // Reaching 75% of the configured rate counts as unconstrained. Example: 45 distinct fps at
        // 60 configured returns none.
        if (distinctFpsNumber >= Math.Max(1, configuredFps) * MinDistinctShare)
        {
            return "none";
        }

        // Delivery above the configured rate is capped, since frames beyond it are skipped on
        // purpose. Example: 144 delivered, 60 configured and 40 distinct gives 60 > 50, so capture
        // is returned.
        var source = Math.Min(sourceFps, Math.Max(1, configuredFps));
        if (source > distinctFpsNumber * 1.25)
        {
            return "capture";
        }

        // Within 10% means the game itself handed over only about as many frames as stayed
        // distinct.
        if (Math.Abs(source - distinctFpsNumber) <= distinctFpsNumber * 0.1)
        {
            return "game";
        }

        return "unknown";
    }

    /// <summary>
    /// A null bin or an empty histogram yields null rather than 0, so a row without gap data is not
    /// read as having no gaps.
    /// </summary>
    private static double? GapPct(long? bin, long gaps) =>
        bin is null || gaps <= 0 ? null : Math.Round(bin.Value * 100.0 / gaps, 1);

    public sealed record Result(IReadOnlyList<string> Issues, IReadOnlyDictionary<string, object> Context)
    {
        public bool Healthy => Issues.Count == 0;
    }
}
