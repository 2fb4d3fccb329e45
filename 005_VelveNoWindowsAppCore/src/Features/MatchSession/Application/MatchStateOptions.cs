/*
 * Holds match-state thresholds in an immutable record whose positional parameters all have
 * defaults.
 */
namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Match State Options | configurable thresholds for the authoritative state manager.
/// </summary>
public sealed record MatchStateOptions(
    TimeSpan DebounceDelay = default,
    TimeSpan MaxMatchDuration = default,
    float MinConfidenceThreshold = 0.75f,
    TimeSpan EndingSrCaptureWindow = default,
    int EndingSrConfirmationReads = 3)
{
    /// <summary>
    /// Prefer this over new(): the constructor leaves all three TimeSpan values at zero, while this
    /// sets 3 seconds, 2 hours and 5 minutes.
    /// </summary>
    public static MatchStateOptions Default => new(
        DebounceDelay: TimeSpan.FromSeconds(3),
        MaxMatchDuration: TimeSpan.FromHours(2),
        MinConfidenceThreshold: 0.75f,
        EndingSrCaptureWindow: TimeSpan.FromMinutes(5),
        EndingSrConfirmationReads: 3);
}
