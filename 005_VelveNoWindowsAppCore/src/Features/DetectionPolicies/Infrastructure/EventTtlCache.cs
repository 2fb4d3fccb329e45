/*
 * Rate-limits semantic events per session: one dictionary maps each "session:event" key to its
 * last emission time, and every access to it is under one lock. CanEmit only reads, so an emission
 * counts only once RecordEmission stores its time. Clear and ClearSession drop entries so that the
 * next check passes.
 */
namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// TTL cache for semantic events to prevent rapid re-emission of the same event.
/// </summary>
public sealed class EventTtlCache : IEventTtlCache
{
    private readonly Dictionary<string, DateTimeOffset> _lastEmitted = new();
    private readonly object _lock = new();

    /// <inheritdoc/>
    public bool CanEmit(string sessionId, string eventId, DateTimeOffset now, TimeSpan ttl)
    {
        var key = sessionId + ":" + eventId;
        lock (_lock)
        {
            if (!_lastEmitted.TryGetValue(key, out var lastEmitted))
            {
                return true;
            }

            // The test is strictly greater: with a 5 s ttl and a last emission at 10:00:00, a now
            // of 10:00:05 is refused and 10:00:05.001 is allowed, while a now earlier than the
            // stored time is refused.
            return (now - lastEmitted) > ttl;
        }
    }

    /// <inheritdoc/>
    public void RecordEmission(string sessionId, string eventId, DateTimeOffset timestamp)
    {
        var key = sessionId + ":" + eventId;
        lock (_lock)
        {
            _lastEmitted[key] = timestamp;

            // Clean up old entries periodically
            if (_lastEmitted.Count > 1000)
            {
                // Pruning starts only above 1000 keys and drops keys older than one hour before
                // this timestamp, so if none are that old the scan runs again on the next record.
                var cutoff = timestamp.AddHours(-1);
                var toRemove = new List<string>();
                foreach (var kvp in _lastEmitted)
                {
                    if (kvp.Value < cutoff)
                        toRemove.Add(kvp.Key);
                }
                foreach (var key2 in toRemove)
                    _lastEmitted.Remove(key2);
            }
        }
    }

    /// <inheritdoc/>
    public void Clear()
    {
        lock (_lock)
        {
            _lastEmitted.Clear();
        }
    }

    /// <inheritdoc/>
    public void ClearSession(string sessionId)
    {
        lock (_lock)
        {
            var keysToRemove = new List<string>();
            foreach (var key in _lastEmitted.Keys)
            {
                // The trailing colon keeps session "a" from clearing the keys of session "ab".
                if (key.StartsWith(sessionId + ":", StringComparison.Ordinal))
                    keysToRemove.Add(key);
            }
            foreach (var key in keysToRemove)
                _lastEmitted.Remove(key);
        }
    }
}
