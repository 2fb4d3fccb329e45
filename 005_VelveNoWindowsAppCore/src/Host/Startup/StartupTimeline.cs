using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.PortableExecutable;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Text;

namespace VelveNo.WindowsApp.Core.Host.Startup;

/// <summary>
/// Startup diagnostics: an ordered, timestamped timeline of the
/// startup phases, anchored at <c>Process.StartTime</c> (the real OS process
/// start), with the runtime's own method-JIT cost and GC counts. <see
/// cref="MarkPhase"/> records a phase with the timeline's clock;
/// <see cref="FormatPhases"/> renders each as its elapsed ms + delta since the
/// previous phase. First mark per name wins so retries/restarts keep the
/// original instant.
/// The process CPU time and the ReadyToRun check are guarded so they degrade
/// to -1/false instead of throwing (<see cref="RuntimeCounters"/>,
/// <see cref="IsReadyToRun"/>).
/// </summary>
public sealed class StartupTimeline
{
    /// <summary>
    /// Built once from the OS process start, so every phase offset includes the runtime and host
    /// boot time before the first mark.
    /// </summary>
    public static StartupTimeline Current { get; } = new StartupTimeline(ProcessStartUtc, () => DateTimeOffset.UtcNow);

    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private readonly List<(string Phase, DateTimeOffset At)> _marks = new();

    public static void Mark(string phase) => Current.MarkPhase(phase);

    public StartupTimeline(DateTimeOffset? processStartUtc, Func<DateTimeOffset> now)
    {
        _now = now;
        ProcessStart = processStartUtc;
        // With no readable process start, the epoch becomes the construction instant, and the
        // first phase then measures from when Current was first touched.
        Origin = processStartUtc ?? now();
    }

    /// <summary>The actual start of this OS process; <see langword="null" /> if unreadable.</summary>
    public DateTimeOffset? ProcessStart { get; }

    /// <summary>The timeline epoch every phase offset is measured from.</summary>
    public DateTimeOffset Origin { get; }

    /// <summary>Records <paramref name="phase"/> at the current instant; first mark per name wins.</summary>
    public void MarkPhase(string phase)
    {
        // The clock is read outside the lock, so waiting on the lock does not delay the recorded
        // instant. Two racing marks can therefore be appended out of time order.
        DateTimeOffset now = _now();
        lock (_gate)
        {
            // This is a linear scan per mark. It is fine for a handful of phases, but a duplicate
            // name returns before adding.
            if (_marks.Exists(m => m.Phase == phase))
            {
                return; // first mark wins — restarts keep the original instant
            }

            _marks.Add((phase, now));
        }
    }

    /// <summary>Milliseconds from the timeline origin to <paramref name="phase"/>, or null if unmarked.</summary>
    public long? ElapsedMs(string phase)
    {
        lock (_gate)
        {
            foreach ((string Phase, DateTimeOffset At) m in _marks)
            {
                if (m.Phase == phase)
                {
                    // Rounded to the nearest millisecond, so 12.5 ms becomes 12 and 12.6 ms
                    // becomes 13 (banker's rounding). A phase marked before the origin gives a
                    // negative value.
                    return (long?)Math.Round((m.At - Origin).TotalMilliseconds);
                }
            }
        }

        return null;
    }

    /// <summary>Renders phases as <c>name=elapsedMs(+deltaMs)</c> in instant order (marks sorted defensively).</summary>
    public string FormatPhases()
    {
        List<(string Phase, DateTimeOffset At)> ordered;
        lock (_gate)
        {
            // The marks are copied under the lock and formatted outside it. The sort makes
            // out-of-order appends from concurrent marks render chronologically.
            ordered = _marks.OrderBy(m => m.At).ToList();
        }

        StringBuilder sb = new();
        // The first phase's delta is measured from the origin, so it equals its elapsed time. For
        // example, a=120 then b=450 renders "a=120ms(+120) b=450ms(+330)".
        long previousMs = 0;
        foreach ((string Phase, DateTimeOffset At) in ordered)
        {
            // Deltas come from rounded values, so they add up exactly to the last elapsed time.
            long ms = (long)Math.Round((At - Origin).TotalMilliseconds);
            if (sb.Length > 0)
            {
                sb.Append(' ');
            }

            sb.Append(Phase).Append('=').Append(ms.ToString(CultureInfo.InvariantCulture)).Append("ms(+")
              .Append((ms - previousMs).ToString(CultureInfo.InvariantCulture)).Append(')');
            previousMs = ms;
        }

        return sb.ToString();
    }

    /// <summary>The one-line breadcrumb logged to the app log once the host is up.</summary>
    public string Summary()
        => string.Create(CultureInfo.InvariantCulture,
            $"[startup-timing] {(ProcessStart is null ? "since the timeline began (process start unreadable)" : "since process start")}: {FormatPhases()} | {RuntimeCounters()}");

    /// <summary>
    /// The runtime's JIT cost, process CPU time, loaded assembly count, gen0/1/2
    /// collection counts, the ReadyToRun flag and the GC mode. An unreadable
    /// CPU time reports as -1.
    /// </summary>
    public static string RuntimeCounters()
    {
        long jitMs, jitMethods, cpuMs;
        // These counters cover the whole process up to this call, not only the marked phases.
        jitMs = (long)JitInfo.GetCompilationTime().TotalMilliseconds;
        jitMethods = JitInfo.GetCompiledMethodCount();
        // Reading processor time can throw on restricted platforms. -1 stands for unreadable,
        // never a real CPU time.
        try { cpuMs = (long)Process.GetCurrentProcess().TotalProcessorTime.TotalMilliseconds; }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or Win32Exception)
        { cpuMs = -1; }

        int assemblies = AppDomain.CurrentDomain.GetAssemblies().Length;
        return string.Create(CultureInfo.InvariantCulture,
            $"jit={jitMs}ms/{jitMethods} methods cpu={cpuMs}ms assemblies={assemblies} gc0={GC.CollectionCount(0)} gc1={GC.CollectionCount(1)} gc2={GC.CollectionCount(2)} readyToRun={IsReadyToRun()} server-gc={GCSettings.IsServerGC}");
    }

    /// <summary>
    /// True when this executable is a ReadyToRun (AOT pre-JITted) image: the file's
    /// COR header carries a native-header directory. Pure PE metadata read — no
    /// native binaries needed. Portable: PE/COR headers are an ECMA-335 format, so
    /// this reads identically on Windows, Linux and macOS.
    /// </summary>
    [RequiresUnreferencedCode("Reads the entry assembly's PE file from disk; trimmed images skip the check.")]
    private static bool IsReadyToRun()
    {
        try
        {
            // This is the assembly holding this type, not necessarily the entry executable.
            // Single-file or in-memory loads give an empty Location and report false.
            string? location = typeof(StartupTimeline).Assembly.Location;
            if (string.IsNullOrEmpty(location) || !File.Exists(location))
            {
                return false;
            }

            using FileStream stream = File.OpenRead(location);
            using PEReader reader = new(stream);
            // A missing COR header, or one with no native header directory, counts as not
            // ReadyToRun.
            return (reader.PEHeaders.CorHeader?.ManagedNativeHeaderDirectory.Size ?? 0) > 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or BadImageFormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// The OS process start in UTC, or <see langword="null" /> when the platform
    /// withholds it (a sandboxed/stripped PAL or access denial) — the timeline
    /// then anchors on the first mark and says so in the breadcrumb.
    /// </summary>
    private static DateTimeOffset? ProcessStartUtc
    {
        get
        {
            try
            {
                // StartTime is local time, so it is converted to UTC and pinned to a zero offset,
                // which keeps subtraction against UtcNow consistent.
                return new DateTimeOffset(Process.GetCurrentProcess().StartTime.ToUniversalTime(), TimeSpan.Zero);
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or Win32Exception)
            {
                return null;
            }
        }
    }
}
