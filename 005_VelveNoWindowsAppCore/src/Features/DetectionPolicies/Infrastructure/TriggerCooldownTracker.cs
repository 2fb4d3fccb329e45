using System;
using System.Collections.Generic;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// Tracks cooldown periods for triggers per session, event type, and trigger index.
/// </summary>
public sealed class TriggerCooldownTracker : ITriggerCooldownTracker
{
    private readonly Dictionary<string, DateTimeOffset> _lastFired = new();
    private readonly object _lock = new();

    /// <summary>
    /// Checks if a trigger can fire based on cooldown.
    /// </summary>
    public bool CanFire(string sessionId, string eventId, int triggerIndex, TimeSpan cooldown, DateTimeOffset now)
    {
        // Keys are joined with ':', so an id holding ':' can share a key with another session,
        // event and trigger combination.
        var key = $"{sessionId}:{eventId}:{triggerIndex}";
        lock (_lock)
        {
            if (!_lastFired.TryGetValue(key, out var lastFired))
            {
                return true;
            }

            // At exactly the cooldown the trigger may fire again; a zero cooldown always allows
            // firing, and a clock that goes backwards blocks it.
            return (now - lastFired) >= cooldown;
        }
    }

    /// <summary>
    /// Records that a trigger has fired.
    /// </summary>
    public void RecordFiring(string sessionId, string eventId, int triggerIndex, DateTimeOffset timestamp)
    {
        var key = $"{sessionId}:{eventId}:{triggerIndex}";
        lock (_lock)
        {
            // The latest firing overwrites the earlier one, so the cooldown always counts from the
            // most recent call.
            _lastFired[key] = timestamp;

            // Clean up old entries periodically
            if (_lastFired.Count > 1000)
            {
                // The pruning runs only once the map holds more than 1000 keys, and it drops only
                // entries more than an hour older than this firing, so a cooldown longer than an
                // hour can be forgotten early.
                var cutoff = timestamp.AddHours(-1);
                // Keys are collected first because removing from a Dictionary while enumerating it
                // throws.
                var toRemove = new List<string>();
                foreach (var kvp in _lastFired)
                {
                    if (kvp.Value < cutoff)
                        toRemove.Add(kvp.Key);
                }
                foreach (var key2 in toRemove)
                    _lastFired.Remove(key2);
            }
        }
    }

    /// <summary>
    /// Clears all cooldowns.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            _lastFired.Clear();
        }
    }

    /// <summary>
    /// Clears cooldowns for a specific session.
    /// </summary>
    public void ClearSession(string sessionId)
    {
        lock (_lock)
        {
            var keysToRemove = new List<string>();
            foreach (var key in _lastFired.Keys)
            {
                // The ':' suffix keeps session "1" from clearing session "12"; it does not help
                // when a session id itself contains ':'.
                if (key.StartsWith(sessionId + ":", StringComparison.Ordinal))
                    keysToRemove.Add(key);
            }
            foreach (var key in keysToRemove)
                _lastFired.Remove(key);
        }
    }
}
