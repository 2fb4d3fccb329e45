using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Recording.Infrastructure.Audio;

/// <summary>
/// The system High-Resolution Performance Counter as an <see cref="IQpcClock"/> — the same
/// clock <c>ProcessLoopbackCapture</c> stamps audio in, so a sample/wake QPC read here lines
/// up directly against the audio anchor.
/// </summary>
internal sealed class SystemQpcClock : IQpcClock
{
    /// <summary>
    /// Singleton: the frequency is fixed while the system is running, so it is read once in the
    /// constructor.
    /// </summary>
    public static readonly SystemQpcClock Instance = new();

    private SystemQpcClock()
    {
        WasapiInterop.QueryPerformanceFrequency(out long freq);
        Frequency = freq;
    }

    /// <inheritdoc />
    public long Now
    {
        get
        {
            // Returns raw counter ticks, in the same units as the packet QPC values, so the two
            // can be compared directly.
            WasapiInterop.QueryPerformanceCounter(out long qpc);
            return qpc;
        }
    }

    /// <inheritdoc />
    public long Frequency { get; }
}
