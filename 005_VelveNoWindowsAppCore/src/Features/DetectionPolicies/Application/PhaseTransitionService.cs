/*
 * Drives game-phase changes for each session from semantic events on the event bus, using per-game
 * transition tables that are loaded by game ID. Initialize subscribes the handlers, and
 * LoadTransitionTable must be called for a game before its events can move phases. Each event is
 * handled under a per-session semaphore. The handler reads the current phase from the coordinator
 * and looks up a transition. It then applies a cooldown gate, an optional consistent-event gate
 * and the table's conditions before asking the coordinator to compare-and-set the new phase.
 * Session-end events clear that session's cooldowns, semaphore entry and trackers.
 */
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using System.Collections.Concurrent;
using System.Text.Json;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;

public class PhaseTransitionService : IDisposable
{
    private readonly ILogger<PhaseTransitionService> _logger;
    private readonly IEventBus _eventBus;
    private readonly SessionDetectionCoordinator _sessionCoordinator;

    private IDisposable? _semanticEventSubscription;
    private IDisposable? _sessionEndedSubscription;
    /// <summary>
    /// Keyed by game ID. LoadTransitionTable lowercases the key and the handler looks it up with
    /// the canonicalized game ID. Every access goes through _tablesLock, because a plain Dictionary
    /// is not thread-safe.
    /// </summary>
    private readonly Dictionary<string, TransitionTable> _transitionTables = new();
    /// <summary>
    /// Stores the UTC time of the last successful transition, keyed
    /// "{sessionId}_{fromPhase}_{toPhase}" with enum names as written. A key is only stamped after
    /// the coordinator accepts the change.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _transitionCooldowns = new();
    private readonly object _tablesLock = new();
    /// <summary>
    /// Holds one semaphore per raw session ID string, each with a count of 1, so events for the
    /// same session are processed one at a time while different sessions run in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _sessionSemaphores = new();

    /// <summary>
    /// Tracks consistent event requirements for transitions that require X events within a time window.
    /// Key: "{sessionId}_{transitionKey}", Value: tracker with event history.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConsistentEventTracker> _consistentEventTrackers = new();

    /// <summary>
    /// Simple tracker to count consistent events within a time window.
    /// </summary>
    private class ConsistentEventTracker
    {
        private readonly TimeSpan _timeWindow;
        private readonly int _requiredCount;
        /// <summary>
        /// Queued in arrival order, so the oldest entry is always at the front and expiry can stop
        /// at the first timestamp that is still inside the window.
        /// </summary>
        private readonly Queue<(string eventId, DateTime timestamp)> _eventHistory = new();
        private readonly object _lock = new();

        public ConsistentEventTracker(TimeSpan timeWindow, int requiredCount)
        {
            _timeWindow = timeWindow;
            _requiredCount = requiredCount;
        }

        /// <summary>
        /// Records an event and returns true if the required consistent count is met.
        /// </summary>
        public bool RecordEvent(string eventId)
        {
            lock (_lock)
            {
                // All entries use DateTime.UtcNow taken under the lock, which keeps the queue
                // ordered by time.
                var now = DateTime.UtcNow;
                _eventHistory.Enqueue((eventId, now));

                // Remove old events outside the time window
                var cutoff = now - _timeWindow;
                // Trims from the front only. For example, with a 5s window and events at 0s, 2s,
                // 4s and 6s, the fourth call has a cutoff of 1s and drops the 0s entry.
                while (_eventHistory.Count > 0 && _eventHistory.Peek().timestamp < cutoff)
                {
                    _eventHistory.Dequeue();
                }

                // Count recent events matching the pattern
                var matchingEvents = _eventHistory.Count(e => e.eventId == eventId);
                // Counts only entries equal to this eventId. With a requiredCount of 3, events at
                // 0s, 2s and 4s return false, false, then true. A requiredCount of 0 or less
                // returns true on the first call.
                return matchingEvents >= _requiredCount;
            }
        }

        public int GetCurrentCount()
        {
            lock (_lock)
            {
                var cutoff = DateTime.UtcNow - _timeWindow;
                while (_eventHistory.Count > 0 && _eventHistory.Peek().timestamp < cutoff)
                {
                    _eventHistory.Dequeue();
                }
                // Unlike RecordEvent, this counts every entry still inside the window, whatever
                // its eventId.
                return _eventHistory.Count;
            }
        }

        public void Clear()
        {
            lock (_lock)
            {
                _eventHistory.Clear();
            }
        }
    }
    public PhaseTransitionService(
        ILogger<PhaseTransitionService> logger,
        IEventBus eventBus,
        SessionDetectionCoordinator sessionCoordinator)
    {
        _logger = logger;
        _eventBus = eventBus;
        _sessionCoordinator = sessionCoordinator;
    }

    public void Initialize()
    {
        // Both subscriptions are kept so Dispose can unsubscribe them. Events published before
        // this call are not seen.
        _semanticEventSubscription = _eventBus.Subscribe<SemanticEventDetected>(HandleSemanticEventAsync);
        _sessionEndedSubscription = _eventBus.Subscribe<Core.Features.GameSession.Domain.Events.GameSessionEnded>(OnGameSessionEndedAsync);
        _logger.LogInformation("PhaseTransitionService initialized and subscribed to SemanticEventDetected");
    }

    private Task OnGameSessionEndedAsync(Core.Features.GameSession.Domain.Events.GameSessionEnded evt, CancellationToken ct)
    {
        // Turns the session ID into GameSessionId's string form before resetting, because
        // ResetSession matches keys by the prefix "{sessionId}_".
        ResetSession(new GameSessionId(evt.SessionId).ToString());
        return Task.CompletedTask;
    }

    public void LoadTransitionTable(string gameId, TransitionTable table)
    {
        lock (_tablesLock)
        {
            // Replaces any earlier table for the same game. Events already holding the old
            // reference finish with it.
            _transitionTables[gameId.ToLowerInvariant()] = table;
            _logger.LogInformation("Loaded transition table v{Version} for {GameId} with {Count} transitions",
                table.Version, gameId, table.Transitions.Count);
        }
    }

    private async Task HandleSemanticEventAsync(SemanticEventDetected evt, CancellationToken cancellationToken)
    {
        // The semaphore is acquired before the try block. If WaitAsync is cancelled, the finally
        // block does not run and no release happens for a wait that was never granted.
        var semaphore = _sessionSemaphores.GetOrAdd(evt.SessionId, _ => new SemaphoreSlim(1, 1));
        await semaphore.WaitAsync(cancellationToken);

        try
        {
            if (!Guid.TryParse(evt.SessionId, out var guid))
            {
                _logger.LogWarning("Invalid session ID format: {SessionId}", evt.SessionId);
                return;
            }

            var canonicalSessionId = new GameSessionId(guid);
            
            // If the coordinator does not know the session, the handler assumes InLobby, so only
            // transitions out of InLobby can then fire.
            if (!_sessionCoordinator.TryGetPhase(canonicalSessionId, out var currentPhase, out _))
            {
                currentPhase = GamePhase.InLobby;
                _logger.LogWarning("Session {SessionId} not found in coordinator, defaulting to InLobby. Session may have been cleaned up during active match!", evt.SessionId);
            }

            string gameId = "unknown";
            // Events without a non-empty GameId are ignored entirely. No table lookup, cooldown or
            // tracker is touched for them.
            if (evt.Data.TryGetValue("GameId", out var gameIdObj) && !string.IsNullOrEmpty(gameIdObj))
            {
                gameId = GameIdCanonicalizer.Canonicalize(gameIdObj);
            }
            else
            {
                _logger.LogDebug("No GameId in SemanticEventDetected data for session {SessionId}, event {EventId}. Skipping phase transition.", evt.SessionId, evt.SemanticType);
                return;
            }

            TransitionTable? table;
            // Only the lookup is done under the lock. The table itself is used outside it, so
            // transition checks for one game do not block table loads or other sessions.
            lock (_tablesLock)
            {
                if (!_transitionTables.TryGetValue(gameId, out table))
                {
                    _logger.LogDebug("No transition table loaded for game {GameId}. Phase transitions not available.", gameId);
                    return;
                }
            }

            if (table.TryGetTransition(currentPhase, evt.SemanticType, out var nextPhase))
            {
                // Builds a lowercased key such as "inlobby_to_{next phase}" that matches the
                // table's DebounceSettings. This is a different format from the cooldown key
                // below.
                var transitionKey = $"{currentPhase.ToString().ToLowerInvariant()}_to_{nextPhase.ToString().ToLowerInvariant()}";
                table.DebounceSettings.TryGetValue(transitionKey, out var debounce);

                // When there is no debounce entry for this transition, a 5-second cooldown
                // applies.
                var cooldown = debounce?.CooldownPeriod ?? TimeSpan.FromSeconds(5);
                var cooldownKey = $"{evt.SessionId}_{currentPhase}_{nextPhase}";

                // Repeated events arriving within the cooldown after a successful transition
                // return here, before any consistent-event counting.
                if (_transitionCooldowns.TryGetValue(cooldownKey, out var lastTransition))
                {
                    var elapsed = DateTime.UtcNow - lastTransition;
                    if (elapsed < cooldown)
                    {
                        _logger.LogDebug("Transition cooldown active for {SessionId}: {CurrentPhase} -> {NextPhase} ({Remaining:F1}s remaining)",
                            evt.SessionId, currentPhase, nextPhase, (cooldown - elapsed).TotalSeconds);
                        return;
                    }
                }

                // Check if this transition requires consistent events
                if (debounce?.RequireConsistentEvents == true)
                {
                    var consistentCount = debounce.ConsistentEventCount;
                    var trackerKey = $"{evt.SessionId}_{transitionKey}";

                    // The tracker is created once per session and transition with a fixed 5-second
                    // window. Its required count comes from the first event that creates it, so
                    // later changes to ConsistentEventCount do not reach an existing tracker.
                    var tracker = _consistentEventTrackers.GetOrAdd(trackerKey,
                        _ => new ConsistentEventTracker(
                            timeWindow: TimeSpan.FromSeconds(5),
                            requiredCount: consistentCount));

                    // Every event that reaches this point is recorded, including ones that later
                    // fail the conditions check below.
                    if (!tracker.RecordEvent(evt.SemanticType))
                    {
                        _logger.LogDebug("Transition {TransitionKey} requires {Count} consistent events, current count: {CurrentCount}",
                            transitionKey, consistentCount, tracker.GetCurrentCount());
                        return;
                    }

                    _logger.LogDebug("Transition {TransitionKey} met consistent event requirement ({Count} events)",
                        transitionKey, consistentCount);
                }

                // Conditions are checked after the consistent-event gate, so the table can reject
                // a transition even once enough events have been seen, for example based on Score
                // or Data.
                if (!CheckTransitionConditions(evt, table, currentPhase, evt.SemanticType))
                {
                    _logger.LogDebug("Transition conditions not met for {SessionId}: {CurrentPhase} -> {NextPhase}",
                        evt.SessionId, currentPhase, nextPhase);
                    return;
                }

                // A table entry that maps a phase to itself passes every gate but never calls the
                // coordinator or stamps a cooldown.
                if (currentPhase == nextPhase)
                    return;

                // Passes expectedPhase so the coordinator only applies the change if the session
                // is still in the phase read earlier. A change made in the meantime makes
                // transitionSucceeded false.
                var (_, transitionSucceeded) = await _sessionCoordinator.SetPhaseAsync(
                    canonicalSessionId,
                    nextPhase,
                    expectedPhase: currentPhase,
                    reason: $"Transition triggered by {evt.SemanticType}");

                if (transitionSucceeded)
                {
                    _transitionCooldowns[cooldownKey] = DateTime.UtcNow;
                    _logger.LogInformation("Phase transition for session {SessionId}: {OldPhase} -> {NewPhase} (triggered by {EventId})",
                        evt.SessionId, currentPhase, nextPhase, evt.SemanticType);

                    LogDetectionTrace(evt, currentPhase, nextPhase);
                }
                else
                {
                    _logger.LogDebug("Phase transition failed for {SessionId}: phase already changed or CAS failed", evt.SessionId);
                }
            }
            else
            {
                _logger.LogDebug("No valid transition found for session={SessionId}, currentPhase={CurrentPhase}, event={EventId}, gameId={GameId}. Available transitions: {TransitionCount}",
                    evt.SessionId, currentPhase, evt.SemanticType, gameId, table.Transitions.Count);
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and swallowed, so a failure here is not passed back to the
            // event bus. The semaphore is still released by the finally block.
            _logger.LogError(ex, "Failed to process phase transition for event {EventId} in session {SessionId}",
                evt.SemanticType, evt.SessionId);
        }
        finally
        {
            semaphore.Release();
        }
    }

    private bool CheckTransitionConditions(
        SemanticEventDetected evt,
        TransitionTable table,
        GamePhase fromPhase,
        string eventId)
    {
        return table.ConditionsMet(fromPhase, eventId, evt.Score, evt.Data);
    }

    private void LogDetectionTrace(SemanticEventDetected evt, GamePhase oldPhase, GamePhase newPhase)
    {
        // Serializes an anonymous object, so the JSON property names follow the member names as
        // written, including the copied SessionId, Score, Timestamp and Data.
        var trace = new
        {
            evt.SessionId,
            eventId = evt.SemanticType,
            evt.Score,
            transition = $"{oldPhase} -> {newPhase}",
            evt.Timestamp,
            evt.Data
        };

        _logger.LogDebug("Detection Trace: {Trace}", JsonSerializer.Serialize(trace));
    }

    public void ResetSession(string sessionId)
    {
        // Keys are copied to a list before removal so the concurrent dictionary is not changed
        // while the query runs. The "_" suffix stops one session ID from matching another that
        // only begins with it.
        var keysToRemove = _transitionCooldowns.Keys.Where(k => k.StartsWith(sessionId + "_")).ToList();
        foreach (var key in keysToRemove)
            _transitionCooldowns.TryRemove(key, out _);

        // The semaphore is removed from the map without being released or disposed. An event
        // handler that already holds it keeps its own reference.
        _sessionSemaphores.TryRemove(sessionId, out _);

        // Clean up consistent event trackers for this session
        var trackerKeysToRemove = _consistentEventTrackers.Keys.Where(k => k.StartsWith(sessionId + "_")).ToList();
        foreach (var key in trackerKeysToRemove)
            _consistentEventTrackers.TryRemove(key, out _);

        _logger.LogDebug("Reset phase transition state for session {SessionId}", sessionId);
    }

    /// <summary>
    /// Subscriptions are disposed first, so no new events start while the semaphores and maps are
    /// being disposed and cleared.
    /// </summary>
    public void Dispose()
    {
        _semanticEventSubscription?.Dispose();
        _sessionEndedSubscription?.Dispose();
        _transitionCooldowns.Clear();
        foreach (var semaphore in _sessionSemaphores.Values)
            semaphore.Dispose();
        _sessionSemaphores.Clear();
        _consistentEventTrackers.Clear();
        lock (_tablesLock)
        {
            _transitionTables.Clear();
        }
    }
}
