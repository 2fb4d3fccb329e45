namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Interface for tracking trigger cooldowns per session.
/// </summary>
public interface ITriggerCooldownTracker
{
    /// <summary>
    /// Cooldown is per session, event and trigger index, so triggers of one event are throttled
    /// separately.
    /// </summary>
    bool CanFire(string sessionId, string eventId, int triggerIndex, TimeSpan cooldown, DateTimeOffset now);
    void RecordFiring(string sessionId, string eventId, int triggerIndex, DateTimeOffset timestamp);
    void Clear();
    /// <summary>
    /// Drops one session's cooldowns; Clear drops all sessions.
    /// </summary>
    void ClearSession(string sessionId);
}
