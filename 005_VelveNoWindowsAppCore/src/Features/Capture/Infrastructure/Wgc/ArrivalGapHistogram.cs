using System;
using System.Threading;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// Computes frame-arrival cadence stutter as arrival gaps rounded to the nearest
/// whole display frame, so coalesced and dropped frames (gaps of 2+ frames)
/// surface as stutter.
/// </summary>
internal sealed class ArrivalGapHistogram
{
    // bin1 = exactly 1 period, bin2 = 2 periods, bin3 = 3 periods, bin4 = 4+ periods (slip).
    public const int Bins = 4;

    private const int FallbackHz = 60;

    // Single capture thread records, any thread snapshots.
    private readonly long[] _bins = new long[Bins];
    private long _last100ns;
    /// <summary>
    /// 166,666 x 100 ns is one 60 Hz frame, matching FallbackHz before the first Reset.
    /// </summary>
    private long _period100ns = 166_666;
    private int _hz = FallbackHz;

    public int PeriodHz => Volatile.Read(ref _hz);

    public void Reset(int? displayHz)
    {
        // Null, zero or a negative rate falls back to 60 Hz, so the period division never sees
        // zero.
        var hz = displayHz is > 0 ? displayHz.Value : FallbackHz;
        Volatile.Write(ref _hz, hz);
        // Integer division: 144 Hz gives 69,444 (x 100 ns), truncated by under one tick.
        Volatile.Write(ref _period100ns, 10_000_000 / hz);
        // A zero last arrival makes the next Record only a seed, so no gap spans the reset.
        Volatile.Write(ref _last100ns, 0);
        for (int i = 0; i < Bins; i++)
            Interlocked.Exchange(ref _bins[i], 0);
    }

    // Records the gap between the previous arrival and this one, rounded to whole
    // display periods. The first frame and any non-forward arrival only seed the
    // previous arrival, not a bin.
    public void Record(long arrival100ns)
    {
        // Plain reads and writes are enough because only the capture thread records.
        var last = _last100ns;
        _last100ns = arrival100ns;
        // A timestamp of exactly 0 is indistinguishable from "no previous arrival".
        if (last == 0 || arrival100ns <= last)
            return;

        Interlocked.Increment(ref _bins[BinFor(arrival100ns - last, Volatile.Read(ref _period100ns)) - 1]);
    }

    public (long bin1, long bin2, long bin3, long bin4) Snapshot() =>
        (Interlocked.Read(ref _bins[0]),
         Interlocked.Read(ref _bins[1]),
         Interlocked.Read(ref _bins[2]),
         Interlocked.Read(ref _bins[3]));

    // Pure for testing: rounds elapsed/period to the nearest whole period, clamped
    // to [1, Bins]; a non-positive period buckets everything as 1.
    internal static int BinFor(long gap100ns, long period100ns) =>
        period100ns <= 0
            ? 1
            : (int)Math.Clamp((gap100ns + period100ns / 2) / period100ns, 1, Bins);
}
