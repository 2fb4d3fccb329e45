namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Interface for tracking event TTL per session.
/// </summary>
public interface IEventTtlCache
{
    /// <summary>
    /// Allows emitting an event again only once the ttl has passed since its last recorded emission
    /// in that session.
    /// </summary>
    bool CanEmit(string sessionId, string eventId, DateTimeOffset now, TimeSpan ttl);
    void RecordEmission(string sessionId, string eventId, DateTimeOffset timestamp);
    void ClearSession(string sessionId);
}
