using System.Diagnostics;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Shared.Infrastructure;

/// <summary>
/// The production clock: Stopwatch (QueryPerformanceCounter) for every duration, plus a
/// wall-clock anchor sampled once at construction for rendering a UTC time on a recorded tick.
/// </summary>
public sealed class SessionClock : ISessionClock, ITimestampMapper
{
    private readonly long _startTicks;
    private readonly DateTimeOffset _startUtc;

    public SessionClock()
    {
        // The tick origin and the UTC anchor are sampled back to back so tick 0 maps to _startUtc.
        _startTicks = Stopwatch.GetTimestamp();
        _startUtc = DateTimeOffset.UtcNow;
        Frequency = Stopwatch.Frequency;
    }

    public long Frequency { get; }

    public long OriginQpc => _startTicks;

    public DateTimeOffset StartUtc => _startUtc;

    /// <summary>
    /// Ticks are raw Stopwatch units from construction, not 100 ns units, unless Frequency happens
    /// to be 10 MHz.
    /// </summary>
    public long Ticks => Stopwatch.GetTimestamp() - _startTicks;

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    public DateTimeOffset UtcAt(long ticks)
    {
        var hns = TimeUnits.QpcToHns(ticks, Frequency);
        // Wall-clock changes after construction never shift mapped times; UtcAt depends only on
        // the anchor.
        return _startUtc.AddTicks(hns);
    }

    public TimeSpan Since(long startTicks) =>
        new TimeSpan(TimeUnits.QpcToHns(Ticks - startTicks, Frequency));

    public long ToPts(long ticks, int num, int den)
    {
        if (num <= 0 || den <= 0)
        {
            throw new ArgumentException("Timebase numerator and denominator must be positive");
        }

        // PTS units are num/den seconds; one second is Frequency ticks. Scale in decimal so the
        // product does not overflow 64 bits, and round rather than truncate.
        var scaled = (decimal)ticks * den;
        // Example: Frequency 10,000,000, time base 1/90000, ticks 10,000,000 gives
        // 10,000,000*90000/(1*10,000,000) = 90000 PTS.
        var divisor = (decimal)num * Frequency;
        return (long)Math.Round(scaled / divisor, MidpointRounding.AwayFromZero);
    }

    public long FromPts(long pts, int num, int den)
    {
        if (num <= 0 || den <= 0)
        {
            throw new ArgumentException("Timebase numerator and denominator must be positive");
        }

        // The inverse of ToPts; a round trip can differ by one tick because both directions round.
        return (long)Math.Round((decimal)pts * num * Frequency / den, MidpointRounding.AwayFromZero);
    }
}
