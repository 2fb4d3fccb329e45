/*
 * Remembers when each numbered trigger of an event last fired in a session, so a trigger can be
 * held back until its cooldown has passed. Every trigger index has its own entry, so the triggers
 * of one event cool down independently. CanFire only reads and RecordFiring only writes, so a
 * caller checks first and records after firing. Entries stay until Clear, ClearSession or
 * SweepOlderThan removes them.
 */
using System.Collections.Concurrent;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure.Strategies;

/// <summary>
/// Thread-safe in-memory cooldown tracker. Uses <see cref="ConcurrentDictionary{TKey,TValue}"/>
/// keyed by (sessionId, eventId, triggerIndex), storing the last-fired timestamp.
/// </summary>
internal sealed class InMemoryTriggerCooldownTracker : ITriggerCooldownTracker
{
    /// <summary>
    /// Keyed by "sessionId:eventId:triggerIndex"; the value is the latest firing time, overwritten
    /// on each RecordFiring.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTimeOffset> _lastFired = new();

    /// <summary>
    /// Builds a composite key from session, event, and trigger index.
    /// </summary>
    private static string BuildKey(string sessionId, string eventId, int triggerIndex) =>
        string.Concat(sessionId, ":", eventId, ":", triggerIndex);

    /// <inheritdoc />
    public bool CanFire(string sessionId, string eventId, int triggerIndex, TimeSpan cooldown, DateTimeOffset now)
    {
        string key = BuildKey(sessionId, eventId, triggerIndex);
        if (_lastFired.TryGetValue(key, out DateTimeOffset last))
        {
            TimeSpan delta = now - last;
            // With cooldown 2s and a firing recorded at t=4s, now t=5s gives a delta of 1s and
            // blocks, while t=6s gives a delta equal to the cooldown and passes. A negative delta,
            // from a now earlier than the recorded time, also blocks.
            if (delta < TimeSpan.Zero || delta < cooldown)
            {
                return false;
            }
        }

        // A trigger with no recorded firing can fire.
        return true;
    }

    /// <inheritdoc />
    public void RecordFiring(string sessionId, string eventId, int triggerIndex, DateTimeOffset now)
    {
        string key = BuildKey(sessionId, eventId, triggerIndex);
        _lastFired[key] = now;
    }

    /// <inheritdoc />
    public void Clear()
    {
        _lastFired.Clear();
    }

    /// <inheritdoc />
    public void ClearSession(string sessionId)
    {
        if (_lastFired.IsEmpty)
        {
            return;
        }

        // The trailing colon keeps session "a" from matching the keys of session "ab".
        string prefix = sessionId + ":";
        var keysToRemove = new List<string>();
        // Matching keys are collected in one pass and removed in a second.
        foreach (string key in _lastFired.Keys)
        {
            if (key.StartsWith(prefix, StringComparison.Ordinal))
            {
                keysToRemove.Add(key);
            }
        }

        foreach (string key in keysToRemove)
        {
            _lastFired.TryRemove(key, out _);
        }
    }

    /// <inheritdoc />
    public void SweepOlderThan(TimeSpan maxAge, DateTimeOffset now)
    {
        if (_lastFired.IsEmpty)
        {
            return;
        }

        foreach ((string key, DateTimeOffset timestamp) in _lastFired)
        {
            // Entries exactly maxAge old survive; only strictly older ones are removed.
            if ((now - timestamp) > maxAge)
            {
                _lastFired.TryRemove(key, out _);
            }
        }
    }
}
