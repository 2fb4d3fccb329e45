using VelveNo.WindowsApp.Core.Features.Recording;

namespace VelveNo.WindowsApp.Core.Shared.Application.Time;

/// <summary>
/// Single source of truth for time in VelveNo.WindowsApp.
///
/// Replaces the current four-source mix (DateTime.UtcNow / Environment.TickCount64 /
/// QueryPerformanceCounter / FILETIME) that produces unreliable MP4 sync.
/// </summary>
public interface IClock
{
    /// <summary>
    /// Wall-clock UTC, sourced from system time. Use for "what time is it" semantically.
    /// </summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>
    /// QPC ticks since process start, in 100ns units. Use for PTS and duration math.
    /// </summary>
    Int64 MonotonicTimestamp100ns { get; }

    /// <summary>
    /// Monotonic time elapsed since process start.
    /// </summary>
    TimeSpan ElapsedSinceStart { get; }
}
