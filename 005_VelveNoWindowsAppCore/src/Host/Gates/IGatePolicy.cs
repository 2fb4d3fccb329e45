namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Interface for session start policy decisions
/// </summary>
public interface IGatePolicy
{
    /// <summary>
    /// Determines if a new session can be started
    /// </summary>
    bool CanStartNewSession(DateTimeOffset now);

    /// <summary>
    /// Determines if a new recording session can be started, with reason
    /// </summary>
    bool CanStartRecording(DateTimeOffset now, out string reason);

    /// <summary>
    /// Determines if current session can continue despite expired entitlements
    /// </summary>
    bool CanContinueIfExpired(DateTimeOffset now, DateTimeOffset sessionStart);
}
