namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure;

/// <summary>
/// What one pass of the watchdog's restart actuator did.
/// </summary>
/// <param name="Started">The capture provider relaunched.</param>
/// <param name="SourceStopped">The old source was stopped but no relaunch followed.</param>
/// <param name="Error">The failure text, when a relaunch was attempted and failed.</param>
internal readonly record struct CaptureRestartResult(bool Started, bool SourceStopped, string? Error)
{
    /// <summary>
    /// Started and SourceStopped are never both true, and Error is set only on the Failed path.
    /// </summary>
    public static CaptureRestartResult Ok => new(true, false, null);

    /// <summary>The old source was stopped and not relaunched.</summary>
    public static CaptureRestartResult Stopped => new(false, true, null);

    /// <summary>
    /// The error text may be null, so a failure is recognised by both flags being false, not by
    /// Error.
    /// </summary>
    public static CaptureRestartResult Failed(string? error) => new(false, false, error);
}
