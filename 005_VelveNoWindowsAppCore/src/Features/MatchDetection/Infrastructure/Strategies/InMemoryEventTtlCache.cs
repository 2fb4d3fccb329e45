/*
 * Tracks, per session and event, when an event was last emitted, so callers can suppress repeats
 * within a time window. CanEmit only reads the stored time and RecordEmission only writes it, so a
 * caller checks first and records after emitting. Entries never expire on their own; only Clear,
 * ClearSession or SweepOlderThan drop them.
 */
using System.Collections.Concurrent;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Strategies;

/// <summary>
/// Thread-safe in-memory TTL cache for event emission tracking.
/// Uses <see cref="ConcurrentDictionary{TKey,TValue}"/> keyed by sessionId + eventId.
/// </summary>
internal sealed class InMemoryEventTtlCache : IEventTtlCache
{
    /// <summary>
    /// Maps the "sessionId:eventId" key to the time of its last recorded emission; each new record
    /// for the same key overwrites the old time.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _emissionTimes = new();

    /// <summary>
    /// Builds a composite key from session and event identifiers.
    /// </summary>
    private static string BuildKey(string sessionId, string eventId) =>
        sessionId + ":" + eventId;

    /// <inheritdoc />
    public bool CanEmit(string sessionId, string eventId, DateTimeOffset now, TimeSpan ttl)
    {
        string key = BuildKey(sessionId, eventId);
        if (_emissionTimes.TryGetValue(key, out DateTimeOffset lastEmission))
        {
            TimeSpan delta = now - lastEmission;
            // With ttl 5s and an emission recorded at t=10s, now t=13s gives a delta of 3s and is
            // refused, while t=15s gives a delta equal to ttl and is allowed. A now earlier than
            // the recorded time is also refused.
            if (delta < TimeSpan.Zero || delta < ttl)
            {
                return false;
            }
        }

        // A key that was never recorded, or was cleared or swept, can emit.
        return true;
    }

    /// <inheritdoc />
    public void RecordEmission(string sessionId, string eventId, DateTimeOffset now)
    {
        string key = BuildKey(sessionId, eventId);
        _emissionTimes[key] = now;
    }

    /// <inheritdoc />
    public void Clear()
    {
        _emissionTimes.Clear();
    }

    /// <inheritdoc />
    public void ClearSession(string sessionId)
    {
        if (_emissionTimes.IsEmpty)
        {
            return;
        }

        // The trailing colon keeps session "a" from matching the keys of session "ab".
        string prefix = sessionId + ":";
        var keysToRemove = new List<string>();
        foreach (string key in _emissionTimes.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                keysToRemove.Add(key);
            }
        }

        foreach (string key in keysToRemove)
        {
            _emissionTimes.TryRemove(key, out _);
        }
    }

    /// <inheritdoc />
    public void SweepOlderThan(TimeSpan maxAge, DateTimeOffset now)
    {
        if (_emissionTimes.IsEmpty)
        {
            return;
        }

        foreach ((string key, DateTimeOffset timestamp) in _emissionTimes)
        {
            // Entries exactly maxAge old are kept; only strictly older ones are removed.
            // ConcurrentDictionary allows removal while it is being enumerated.
            if ((now - timestamp) > maxAge)
            {
                _emissionTimes.TryRemove(key, out _);
            }
        }
    }
}
