namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <summary>
/// Interface for session start policy decisions
/// </summary>
public interface IStartGate
{
    /// <summary>
    /// Determines if a new session can be started
    /// </summary>
    bool CanStartNewSession(DateTimeOffset now, out string reason);
}
