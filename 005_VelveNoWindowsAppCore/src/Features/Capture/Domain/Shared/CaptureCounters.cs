namespace VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;

/// <summary>
/// Point-in-time snapshot of a capture source's cumulative counters.
/// </summary>
/// <remarks>
/// <para>
/// Every counter is <b>monotonically non-decreasing</b> for the life of the source
/// object: no counter is ever reset and none rolls over at a period boundary. A
/// later snapshot therefore always holds a value greater than or equal to an
/// earlier one, which makes interval analysis a matter of subtraction
/// (<see cref="Since"/>).
/// </para>
/// </remarks>
public readonly record struct CaptureCounters(
    long FramesDelivered,
    long FramesSkippedForRate,
    long PoolEmpty,
    long RingFramesCopied,
    long RingDroppedNoFreeSlot,
    double MinUpdateIntervalMs,
    int GapPeriodHz,
    long Gap1,
    long Gap2,
    long Gap3,
    long Gap4Plus,
    int CaptureStarts)
{
    /// <summary>
    /// The change since an earlier snapshot of the <b>same</b> source.
    /// </summary>
    /// <remarks>
    /// Only meaningful between two snapshots of one source object's lifetime:
    /// counters restart from zero when a new capture session begins, so a diff
    /// spanning that boundary would be negative.
    /// </remarks>
    public CaptureCounters Since(CaptureCounters start) => new(
        FramesDelivered - start.FramesDelivered,
        FramesSkippedForRate - start.FramesSkippedForRate,
        PoolEmpty - start.PoolEmpty,
        RingFramesCopied - start.RingFramesCopied,
        RingDroppedNoFreeSlot - start.RingDroppedNoFreeSlot,
        MinUpdateIntervalMs,
        GapPeriodHz,
        Gap1 - start.Gap1,
        Gap2 - start.Gap2,
        Gap3 - start.Gap3,
        Gap4Plus - start.Gap4Plus,
        CaptureStarts - start.CaptureStarts);

    /// <summary>
    /// Aggregate delivery gaps across every bucket.
    /// </summary>
    /// <remarks>
    /// Bucket widths scale with the configured period tick rate, so this total is
    /// only comparable between snapshots taken at the same tick rate.
    /// </remarks>
    public long Gaps => Gap1 + Gap2 + Gap3 + Gap4Plus;
}
