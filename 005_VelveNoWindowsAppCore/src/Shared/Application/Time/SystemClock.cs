using System.Diagnostics;

namespace VelveNo.WindowsApp.Core.Shared.Application.Time;

/// <summary>
/// The system's clock: wall-clock UTC and the high-resolution performance counter, counted from
/// the first use of any SystemClock in this process.
/// </summary>
public sealed class SystemClock : IClock
{
    private static readonly long s_originQpc = Stopwatch.GetTimestamp();

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public long MonotonicTimestamp100ns =>
        TimeUnits.QpcToHns(Stopwatch.GetTimestamp() - s_originQpc, Stopwatch.Frequency);

    public TimeSpan ElapsedSinceStart => new(MonotonicTimestamp100ns);
}
