namespace VelveNo.WindowsApp.Core.Shared.Application.Time;

/// <summary>
/// Conversions between performance-counter ticks (QPC) and 100 ns units (HNS).
/// </summary>
public static class TimeUnits
{
    public const long HnsPerSecond = 10_000_000;
    public const long HnsPerMillisecond = 10_000;

    /// <summary>QPC ticks to 100 ns units, without overflow for large tick counts.</summary>
    public static long QpcToHns(long qpcTicks, long qpcFrequency) =>
        (long)((Int128)qpcTicks * HnsPerSecond / qpcFrequency);

    /// <summary>100 ns units to QPC ticks.</summary>
    public static long HnsToQpc(long hns, long qpcFrequency) =>
        (long)((Int128)hns * qpcFrequency / HnsPerSecond);

    public static long Seconds100ns(long seconds) => seconds * HnsPerSecond;

    public static long Ms100ns(long milliseconds) => milliseconds * HnsPerMillisecond;
}
