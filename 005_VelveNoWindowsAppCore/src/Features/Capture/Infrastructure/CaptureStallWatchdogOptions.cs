namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

/// <summary>
/// Knobs for <see cref="CaptureStallWatchdog"/> — all bound from the <c>Capture:StallWatchdog</c>
/// config section so they are tunable without a code change.
/// </summary>
public sealed class CaptureStallWatchdogOptions
{
    /// <summary>
    /// Must match the configuration path the options are bound from; renaming it leaves every knob
    /// at its default.
    /// </summary>
    public const string SectionName = "Capture:StallWatchdog";

    /// <summary>Master switch.</summary>
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// A capture that is supposed to be running and has reported no new frame for at least this
    /// long is treated as stuck.
    /// </summary>
    public TimeSpan StallThreshold { get; set; } = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Grace period granted to a capture that is still launching and has not yet delivered
    /// its first frame.
    /// </summary>
    public TimeSpan LaunchGracePeriod { get; set; } = TimeSpan.FromSeconds(60);

    /// <summary>Stall threshold applied to a capture that is still launching.</summary>
    public TimeSpan LaunchStallThreshold { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>How often the watchdog samples the capture state.</summary>
    public TimeSpan CheckInterval { get; set; } = TimeSpan.FromSeconds(1);

    /// <summary>Circuit breaker: the most restarts allowed within <see cref="RestartWindow"/>.</summary>
    public int MaxRestartsPerWindow { get; set; } = 3;

    /// <summary>Width of the window <see cref="MaxRestartsPerWindow"/> is counted over.</summary>
    public TimeSpan RestartWindow { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Quiet span after a restart the watchdog grants before it checks the capture again.
    /// </summary>
    public TimeSpan RecoveryCheck { get; set; } = TimeSpan.FromSeconds(3);
}
