using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Aggregates the per-read and per-tick OCR timings emitted by
/// <see cref="OcrRoiReaderService"/> into one log line per <see cref="Interval"/>
/// (a minute by default), so performance can be watched with the app's default
/// console filter (which hides Debug/Trace) and no extra configuration.
/// </summary>
/// <remarks>
/// <para>
/// Thread-safe: every record and flush goes through a single lock.
/// Samples are kept per window in full, capped at <see cref="MaxSamples"/>
/// per list, so a traffic burst cannot grow them without bound.
/// </para>
/// <para>
/// Flushing is opportunistic: a window closes when the next sample lands after
/// it, and <see cref="Flush"/> drains whatever is pending so the tail of the run
/// is not lost. That reset is the only place the window is replaced, so the
/// period-crossing case is handled in one place rather than per call site.
/// </para>
/// </remarks>
public sealed class OcrPerformanceSummary
{
    /// <summary>A tick slower than this counts as slow — the log threshold.</summary>
    public const long SlowTickMs = 200;

    /// <summary>
    /// Time spent waiting for a free engine before a read gets one, past which
    /// the wait is counted as long.
    /// </summary>
    public const long LongEngineWaitMs = 1000;

    private const int MaxSamples = 10_000;

    private readonly ILogger<OcrPerformanceSummary> _logger;
    private readonly IClock _clock;
    private Window _window;
    private readonly object _lock = new();

    public OcrPerformanceSummary(
        ILogger<OcrPerformanceSummary> logger,
        IClock? clock = null,
        TimeSpan? interval = null)
    {
        _logger = logger;
        _clock = clock ?? new SystemClock();
        Interval = interval ?? TimeSpan.FromMinutes(1);
        // The first window starts at construction, so the first summary covers time since the
        // service was created, not since the first sample.
        _window = new Window(_clock.UtcNow);
    }

    public TimeSpan Interval { get; }

    /// <param name="reusedRegions">
    /// Regions whose crops were a pixel-exact match for the previous read and so
    /// kept the last result instead of going through OCR.
    /// </param>
    public void RecordTick(string roiSetId, long totalMs, int reusedRegions)
    {
        Record(w =>
        {
            w.Ticks++;
            // A missing key reads as 0, so the first tick for a set stores 1.
            w.TicksByRoiSet[roiSetId] =
                w.TicksByRoiSet.GetValueOrDefault(roiSetId) + 1;
            Sample(w.TickMs, totalMs);
            if (totalMs > SlowTickMs)
            {
                w.SlowTicks++;
            }
            w.Reused += reusedRegions;
        });
    }

    /// <remarks>
    /// Priority reads are the ones that drive phase changes, so timing them
    /// separately shows whether that path is keeping up.
    /// </remarks>
    public void RecordRegionRead(string regionId, bool priority, long engineMs)
    {
        Record(w =>
        {
            Sample(priority ? w.PriorityReadMs : w.OtherReadMs, engineMs);
            var (count, totalMs) = w.ReadsByRegion.GetValueOrDefault(regionId);
            w.ReadsByRegion[regionId] = (count + 1, totalMs + engineMs);
        });
    }

    /// <remarks>
    /// How long a tick's reads sat waiting for a free engine. It is the wait
    /// <em>before</em> the time counted by <see cref="RecordRegionRead"/>.
    /// </remarks>
    public void RecordEngineWait(long waitMs)
    {
        Record(w =>
        {
            if (waitMs > LongEngineWaitMs)
            {
                w.LongWaits++;
            }
            // MaxWaitMs starts at 0, so negative waits never show as the maximum.
            w.MaxWaitMs = Math.Max(w.MaxWaitMs, waitMs);
        });
    }

    /// <remarks>
    /// Reads that were not run because every engine was busy. Any priority drop
    /// raises the summary line to a warning.
    /// </remarks>
    public void RecordDrop(string regionId, bool priority)
    {
        Record(w =>
        {
            if (priority)
            {
                w.PriorityDrops++;
            }
            else
            {
                w.OtherDrops++;
            }
            w.DroppedRegions[regionId] = w.DroppedRegions.GetValueOrDefault(regionId) + 1;
        });
    }

    public void Flush()
    {
        Window drained;
        lock (_lock)
        {
            drained = _window;
            _window = new Window(_clock.UtcNow);
        }
        // The end time is read after the swap, so the reported window length can run a little past
        // the new window's start.
        Emit(drained, _clock.UtcNow);
    }

    private void Record(Action<Window> update)
    {
        Window? drained = null;
        var now = _clock.UtcNow;
        lock (_lock)
        {
            // The update lands in the current window before the period check, so the sample that
            // closes a window is counted in it, not in the next one.
            update(_window);
            // Compared with the time read before taking the lock, so a caller that waited on the
            // lock can close a window slightly late but never early.
            if (now - _window.Start >= Interval)
            {
                drained = _window;
                _window = new Window(now);
            }
        }
        if (drained is not null)
        {
            // Logged outside the lock so a slow logger does not block other readers; the drained
            // window is no longer reachable by any recorder.
            Emit(drained, now);
        }
    }

    private static void Sample(List<long> samples, long value)
    {
        // Once a list holds MaxSamples values, later values are ignored, so percentiles describe
        // only the first 10,000 samples of the window while counters still count every call.
        if (samples.Count < MaxSamples)
        {
            samples.Add(value);
        }
    }

    private void Emit(Window w, DateTimeOffset end)
    {
        // An idle window is not worth a line.
        if (w.Ticks == 0 && w.PriorityReadMs.Count == 0 && w.OtherReadMs.Count == 0 &&
            w.PriorityDrops == 0 && w.OtherDrops == 0)
        {
            return;
        }

        // Clamped at zero in case the clock reports an end earlier than the window start.
        var seconds = Math.Max(0, (end - w.Start).TotalSeconds);
        var (tickP50, tickP95, tickMax) = Percentiles(w.TickMs);
        var (priP50, priP95, priMax) = Percentiles(w.PriorityReadMs);
        var (othP50, othP95, othMax) = Percentiles(w.OtherReadMs);

        // Which region's reads are slowest, shown as an average of engine time.
        var slowest = w.ReadsByRegion.Count == 0
            ? "none"
            : w.ReadsByRegion
                .Select(kv => (kv.Key, AvgMs: kv.Value.TotalMs / Math.Max(1, kv.Value.Count)))
                .OrderByDescending(r => r.AvgMs)
                .Select(r => $"{r.Key} {r.AvgMs} ms avg")
                .First();

        var roiSets = string.Join(", ",
            w.TicksByRoiSet.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}"));

        var dropped = w.DroppedRegions.Count == 0
            ? "none"
            : string.Join(", ",
                w.DroppedRegions.OrderByDescending(kv => kv.Value).Take(5)
                    .Select(kv => $"{kv.Key} {kv.Value}"));

        _logger.Log(
            w.PriorityDrops > 0 ? LogLevel.Warning : LogLevel.Information,
            "[ocr] Summary of the last {WindowSeconds:F0} s: {Ticks} ticks ({TicksByRoiSet}), " +
            "tick ms p50 {TickP50} / p95 {TickP95} / max {TickMax}, {SlowTicks} over {SlowTickMs} ms; " +
            "engine ms for priority reads p50 {PriorityP50} / p95 {PriorityP95} / max {PriorityMax} ({PriorityReads} reads), " +
            "other reads p50 {OtherP50} / p95 {OtherP95} / max {OtherMax} ({OtherReads} reads); " +
            "slowest region {SlowestRegion}; {ReusedRegions} unchanged crops reused; " +
            "waits over {LongWaitMs} ms for a free engine: {LongWaits} (max {MaxWaitMs} ms); " +
            "reads dropped with every engine busy: {PriorityDrops} priority, {OtherDrops} other ({DroppedRegions})",
            seconds, w.Ticks, roiSets, tickP50, tickP95, tickMax, w.SlowTicks, SlowTickMs,
            priP50, priP95, priMax, w.PriorityReadMs.Count, othP50, othP95, othMax, w.OtherReadMs.Count,
            slowest, w.Reused, LongEngineWaitMs, w.LongWaits, w.MaxWaitMs, w.PriorityDrops, w.OtherDrops, dropped);
    }

    /// <summary>
    /// Nearest-rank percentiles (no interpolation):
    /// the smallest sample with at least that fraction of samples at or below it.
    /// </summary>
    internal static (long P50, long P95, long Max) Percentiles(List<long> samples)
    {
        if (samples.Count == 0)
        {
            return (0, 0, 0);
        }
        // Sorts a copy so the window's lists keep their arrival order.
        var sorted = samples.ToArray();
        Array.Sort(sorted);

        long Rank(double p)
        {
            // With 20 samples, p95 gives ceil(19.0) - 1 = 18, the 19th smallest; p50 gives index
            // 9, the 10th.
            var index = (int)Math.Ceiling(p * sorted.Length) - 1;
            // The clamp keeps a p of zero (index -1) or floating rounding from stepping outside
            // the array.
            return sorted[Math.Clamp(index, 0, sorted.Length - 1)];
        }
        return (Rank(0.50), Rank(0.95), sorted[^1]);
    }

    private sealed class Window
    {
        public Window(DateTimeOffset start) => Start = start;

        public DateTimeOffset Start { get; }
        public int Ticks;
        public int SlowTicks;
        public int Reused;
        public int LongWaits;
        public long MaxWaitMs;
        public int PriorityDrops;
        public int OtherDrops;
        public readonly List<long> TickMs = new();
        public readonly List<long> PriorityReadMs = new();
        public readonly List<long> OtherReadMs = new();
        public readonly Dictionary<string, int> TicksByRoiSet = new(StringComparer.Ordinal);
        public readonly Dictionary<string, (int Count, long TotalMs)> ReadsByRegion = new(StringComparer.Ordinal);
        public readonly Dictionary<string, int> DroppedRegions = new(StringComparer.Ordinal);
    }
}
