/*
 * Turns start and end detection events from the event bus into confirmed MatchStarted and
 * MatchEnded events for each game session, by counting recent candidates inside a time window
 * against configured thresholds. Each session has a context holding timestamp queues of
 * candidates, the current match id, confirmation and publish times, and a phase that moves
 * InLobby, MatchStarting, InMatch, MatchEnding and back to InLobby. Phase changes are published as
 * MatchPhaseChangedEvent with a per-session version, either by PublishPhaseChangeAsync from the
 * handlers or by SetPhaseAsync for outside callers. A timer drops contexts not seen within a grace
 * period, and Interlocked counters feed GetMetrics.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application
{
    /// <summary>
    /// Aggregates OCR-derived match candidates and publishes MatchStarted/MatchEnded with debouncing and idempotency.
    /// Critical guardrail: Only emits MatchEnded after a valid MatchStarted was previously published for the session.
    /// 
    /// UNIFIED PHASE MANAGEMENT: This component owns phase transitions via a single source of truth.
    /// </summary>
    public sealed class SessionDetectionCoordinator : IDisposable
    {
        private readonly ILogger<SessionDetectionCoordinator> _logger;
        private readonly IEventBus _eventBus;
        /// <summary>
        /// Read through CurrentValue on each event, so new thresholds and windows apply from the
        /// next candidate on; the cleanup interval, however, is read only once, in the constructor.
        /// </summary>
        private readonly IOptionsMonitor<SessionDetectionCoordinatorOptions> _options;

        /// <summary>
        /// Disposing these subscription handles in Dispose stops the bus from calling the two
        /// handlers.
        /// </summary>
        private readonly IDisposable _subStart;
        private readonly IDisposable _subEnd;
        private readonly Timer _cleanupTimer;

        // Metrics counters (thread-safe)
        private long _startCandidatesReceived;
        private long _startsConfirmed;
        /// <summary>
        /// Counts only candidates dropped by the confirmation cooldown, not those dropped by the
        /// InMatch gate or the idempotency window.
        /// </summary>
        private long _startDropsCooldown;

        private long _endCandidatesReceived;
        private long _endsConfirmed;
        /// <summary>
        /// Counts only end candidates dropped by the cooldown; drops by phase gates, the
        /// idempotency window or a missing match id are not counted.
        /// </summary>
        private long _endDropsCooldown;
        /// <summary>
        /// Incremented by both PublishPhaseChangeAsync and SetPhaseAsync, once for each
        /// MatchPhaseChangedEvent they publish.
        /// </summary>
        private long _phaseTransitionsPublished;

        /// <summary>
        /// Every entry point passes its id through NormalizeSessionId before a lookup, which
        /// currently returns the id unchanged.
        /// </summary>
        private readonly ConcurrentDictionary<GameSessionId, SessionContext> _sessions = new();

        /// <summary>
        /// The two handlers change this state without a lock, while PublishPhaseChangeAsync,
        /// TryGetPhase and SetPhaseAsync lock on the context instance itself.
        /// </summary>
        private sealed class SessionContext
        {
            /// <summary>
            /// Incremented on each actual phase change and starting at 0, so the first transition
            /// of a session reports version 1.
            /// </summary>
            public int PhaseVersion;
            /// <summary>
            /// Arrival times of candidates, oldest at the head; trimmed to the aggregation window
            /// and capped at MaxCandidateQueue.
            /// </summary>
            public ConcurrentQueue<DateTimeOffset> StartCandidates { get; } = new();
            public ConcurrentQueue<DateTimeOffset> EndCandidates { get; } = new();
            /// <summary>
            /// Set when a start is confirmed and cleared once an end is published; the end handler
            /// refuses to confirm while it is null.
            /// </summary>
            public MatchId? MatchId { get; set; }
            public DateTimeOffset? LastStartConfirmedAt { get; set; }
            public DateTimeOffset? LastEndConfirmedAt { get; set; }
            public DateTimeOffset? LastStartPublishedAt { get; set; }
            public DateTimeOffset? LastEndPublishedAt { get; set; }
            public GamePhase Phase { get; set; } = GamePhase.InLobby;
            /// <summary>
            /// Refreshed on every candidate and phase change; Cleanup removes the context once this
            /// is older than the grace period.
            /// </summary>
            public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.UtcNow;
        }

        public SessionDetectionCoordinator(
            ILogger<SessionDetectionCoordinator> logger,
            IEventBus eventBus,
            IOptionsMonitor<SessionDetectionCoordinatorOptions> options)
        {
            _logger = logger;
            _eventBus = eventBus;
            _options = options;

            _subStart = _eventBus.Subscribe<OcrMatchCandidateDetected>(OnStartCandidateAsync);
            _subEnd = _eventBus.Subscribe<Domain.Events.OcrMatchEndCandidateDetected>(OnEndCandidateAsync);

            var cleanupInterval = _options.CurrentValue.ContextCleanupInterval;
            // Due time and period are the same, so with a one-minute interval the first cleanup
            // runs one minute after construction and then every minute.
            _cleanupTimer = new Timer(_ => Cleanup(), null, cleanupInterval, cleanupInterval);

            _logger.LogInformation("SessionDetectionCoordinator initialized");
        }

        private async Task OnStartCandidateAsync(OcrMatchCandidateDetected e, CancellationToken ct)
        {
            // Track metrics
            Interlocked.Increment(ref _startCandidatesReceived);
            
                // Options snapshot for this call, though BoundQueue below reads CurrentValue
                // again.
                var opts = _options.CurrentValue;
                GameSessionId sid = NormalizeSessionId(e.SessionId);
                // The first candidate for an unknown session creates its context here.
                var ctx = _sessions.GetOrAdd(sid, _ => new SessionContext());
                var now = DateTimeOffset.UtcNow;

                _logger.LogInformation("🎯 Received start candidate #{TotalReceived}: Map={Map}, Mode={Mode}, Confidence={Confidence:F2}, DetectionGroupId={GroupId}, SessionId={SessionId}", 
                    _startCandidatesReceived,
                    e.MapName, 
                    e.GameMode, 
                    e.Confidence,
                    e.DetectionGroupId,
                    e.SessionId);

            // Update last seen time
            ctx.LastSeen = now;

            // Phase-gated signal ingestion: Only process start candidates when we're not already in a match
            if (ctx.Phase == GamePhase.InMatch)
            {
                // While InMatch, start candidates are neither queued nor counted; MatchEnding is
                // not gated here, so start candidates arriving then are still queued and can
                // confirm a start.
                _logger.LogDebug("Ignoring start candidate during InMatch for {SessionId} (group={GroupId})", 
                    e.SessionId, e.DetectionGroupId);
                return;
            }

            // Enqueued before the cooldown and idempotency checks, so candidates that are later
            // dropped still count toward the window.
            ctx.StartCandidates.Enqueue(now);
            // Caps the count first and then drops entries older than the window; with a 5 s
            // window, a candidate 6 s old is removed even if the cap was not reached.
            BoundQueue(ctx.StartCandidates, _options.CurrentValue.MaxCandidateQueue);
            TrimQueue(ctx.StartCandidates, opts.AggregationWindow);

            // Count-based phase hint: N≥1 → transition InLobby->MatchStarting
            if (ctx.Phase == GamePhase.InLobby)
            {
                // PublishPhaseChangeAsync already sets the phase under the context lock; the
                // assignment after it stores the same value again.
                await PublishPhaseChangeAsync(e.SessionId, GamePhase.InLobby, GamePhase.MatchStarting, now);
                ctx.Phase = GamePhase.MatchStarting;

                _logger.LogInformation(
                    "Start candidate: phase_hint=MatchStarting session={SessionId} roi_set={RoiSet} group_id={GroupId} n_in_window={N} window_ms={Window}",
                    e.SessionId,
                    e.Metadata?.GetValueOrDefault("roiSet") ?? e.Metadata?.GetValueOrDefault("RoiSetId"),
                    e.DetectionGroupId,
                    ctx.StartCandidates.Count,
                    (int)opts.AggregationWindow.TotalMilliseconds);
            }

            // Cooldown after a confirmed start for this session: drop additional candidates
            if (ctx.LastStartConfirmedAt.HasValue && (now - ctx.LastStartConfirmedAt.Value) < opts.ConfirmationCooldown)
            {
                // Measured from the last confirmation; with a 10 s cooldown and a start confirmed
                // at t=0, a candidate at t=4 s is dropped and counted here.
                Interlocked.Increment(ref _startDropsCooldown);
                return;
            }

            // Idempotency: don't publish a second start within window after a published start (even if cooldown expired)
            if (ctx.LastStartPublishedAt.HasValue && (now - ctx.LastStartPublishedAt.Value) < opts.IdempotencyWindow)
            {
                // Measured from the last publish and not counted in metrics, so it holds even
                // after the cooldown has passed.
                return;
            }

            // Example with MinStartConfirmations 3 and a 5 s window: candidates at 0, 1 and 2 s
            // leave three in the queue, so the third one confirms the start.
            if (ctx.StartCandidates.Count >= opts.MinStartConfirmations)
            {
                _logger.LogInformation(
                    "✅ Start threshold reached: {CandidateCount}/{MinRequired} candidates, confirming match start",
                    ctx.StartCandidates.Count, opts.MinStartConfirmations);

                // MatchId assignment: Generate a stable mid for the session when starting, carry through to end
                var matchId = ctx.MatchId ?? MatchId.New();
                // An existing id is kept, but the end handler clears it, so each new match
                // normally gets a fresh id.
                ctx.MatchId = matchId;
                // Set before publishing, so if PublishAsync throws, the cooldown still applies
                // while the phase and queue stay as they were.
                ctx.LastStartConfirmedAt = now;

                // Estimate detection delay from first candidate in window to now
                var debounceDelay = ComputeWindowSpan(ctx.StartCandidates);

                var started = new MatchStarted(
                    SessionId: e.SessionId,
                    MatchId: matchId,
                    GameMode: e.GameMode ?? "Unknown",
                    MapName: e.MapName,
                    PlayerCount: null,
                    DebounceDelay: debounceDelay,
                    Timestamp: now,
                    Guid.NewGuid());

                // LastStartPublishedAt is recorded only after the bus accepts the event.
                await _eventBus.PublishAsync(started, ct);
                ctx.LastStartPublishedAt = now;
                Interlocked.Increment(ref _startsConfirmed);

                // Phase transition: MatchStarting -> InMatch
                await PublishPhaseChangeAsync(e.SessionId, ctx.Phase, GamePhase.InMatch, now);
                ctx.Phase = GamePhase.InMatch;

                _logger.LogInformation(
                    "Session {SessionId} match started (N={N}, Delay={DelayMs}ms)",
                    e.SessionId, ctx.StartCandidates.Count, (int)debounceDelay.TotalMilliseconds);

                // Cleared after logging the count, so the next match needs a fresh set of
                // candidates.
                ctx.StartCandidates.Clear();
            }
            else
            {
                _logger.LogInformation(
                    "⏳ Need more confirmations: {CandidateCount}/{MinRequired} candidates within {WindowSeconds}s window",
                    ctx.StartCandidates.Count, opts.MinStartConfirmations, opts.AggregationWindow.TotalSeconds);
            }
        }

        /// <summary>
        /// Example with MinEndConfirmations 2 while InMatch: the first end candidate moves the
        /// phase to MatchEnding and is queued, and a second one within the window publishes
        /// MatchEnded as Completed, returns to InLobby and clears the match id and queue.
        /// </summary>
        private async Task OnEndCandidateAsync(OcrMatchEndCandidateDetected e, CancellationToken ct)
        {
            // Track metrics
            Interlocked.Increment(ref _endCandidatesReceived);
            
                var opts = _options.CurrentValue;
                GameSessionId sid = NormalizeSessionId(e.SessionId);
                // The context is created and LastSeen refreshed even when the candidate is then
                // dropped.
                var ctx = _sessions.GetOrAdd(sid, _ => new SessionContext());
                var now = DateTimeOffset.UtcNow;

            // Update last seen time regardless of outcome
            ctx.LastSeen = now;

            // Guardrail: Never emit End before a prior confirmed Start for this session
            if (opts.RequireStartedBeforeEnd && !ctx.MatchId.HasValue)
            {
                // When RequireStartedBeforeEnd is off, this is skipped, but the phase gate and the
                // match id check before publishing still stop ends when no match is active.
                _logger.LogDebug("Ignoring end candidate before start confirmation for {SessionId} (group={GroupId})", 
                    e.SessionId, e.DetectionGroupId);
                return;
            }

            // Phase-gated signal ingestion: Only process end candidates when in appropriate phases
            if (ctx.Phase == GamePhase.InLobby || ctx.Phase == GamePhase.MatchStarting)
            {
                // In InLobby, end candidates are ignored (already ended or no match)
                // In MatchStarting, the start sequence is still confirming, so end spam is dropped
                _logger.LogTrace("Dropping end candidate in early phase {Phase} for {SessionId}", ctx.Phase, e.SessionId);
                // Dropped before queuing, so early end evidence never carries over into a later
                // match.
                return;
            }

            // In InMatch phase, transition to MatchEnding on first end candidate evidence
            if (ctx.Phase == GamePhase.InMatch)
            {
                // The count is logged as +1 because this candidate is queued only after the phase
                // hint.
                await PublishPhaseChangeAsync(e.SessionId, GamePhase.InMatch, GamePhase.MatchEnding, now);
                ctx.Phase = GamePhase.MatchEnding;

                _logger.LogInformation(
                    "End candidate: phase_hint=MatchEnding session={SessionId} roi_set={RoiSet} group_id={GroupId} n_in_window={N} window_ms={Window}",
                    e.SessionId,
                    e.Metadata?.GetValueOrDefault("roiSet") ?? e.Metadata?.GetValueOrDefault("RoiSetId"),
                    e.DetectionGroupId,
                    ctx.EndCandidates.Count + 1,
                    (int)opts.AggregationWindow.TotalMilliseconds);
            }

            ctx.EndCandidates.Enqueue(now);
            BoundQueue(ctx.EndCandidates, _options.CurrentValue.MaxCandidateQueue);
            TrimQueue(ctx.EndCandidates, opts.AggregationWindow);

            // Cooldown after a confirmed end for this session: drop additional candidates
            if (ctx.LastEndConfirmedAt.HasValue && (now - ctx.LastEndConfirmedAt.Value) < opts.ConfirmationCooldown)
            {
                // With a 10 s cooldown, end candidates within 10 s of the last confirmed end are
                // dropped and counted.
                Interlocked.Increment(ref _endDropsCooldown);
                return;
            }

            // Idempotency: don't publish a second end within window (even if cooldown expired)
            if (ctx.LastEndPublishedAt.HasValue && (now - ctx.LastEndPublishedAt.Value) < opts.IdempotencyWindow)
            {
                return;
            }

            if (ctx.EndCandidates.Count >= opts.MinEndConfirmations)
            {
                // A second check for the case where RequireStartedBeforeEnd is off and no start
                // was confirmed.
                if (!ctx.MatchId.HasValue)
                {
                    _logger.LogDebug("Dropping end confirmation with no active match for {SessionId}", e.SessionId);
                    return;
                }

                var matchIdEnd = ctx.MatchId.Value;
                // Set before publishing, so a throwing publish still starts the end cooldown.
                ctx.LastEndConfirmedAt = now;

                var ended = new MatchEnded(
                    SessionId: e.SessionId,
                    MatchId: matchIdEnd,
                    Outcome: MatchOutcome.Completed,
                    EndReason: e.EndReason.ToString(),
                    Timestamp: now,
                    Guid.NewGuid());

                await _eventBus.PublishAsync(ended, ct);
                ctx.LastEndPublishedAt = now;
                Interlocked.Increment(ref _endsConfirmed);

                // Phase transition: InMatch/MatchEnding -> InLobby (back to lobby upon match end)
                await PublishPhaseChangeAsync(e.SessionId, ctx.Phase, GamePhase.InLobby, now);
                ctx.Phase = GamePhase.InLobby;

                _logger.LogInformation("Session {SessionId} match ended (N={N})", e.SessionId, ctx.EndCandidates.Count);

                // Once cleared, further end candidates fail the guard until the next confirmed
                // start.
                ctx.MatchId = null;
                ctx.EndCandidates.Clear();
            }
        }

        /// <summary>
        /// Returns early when the phases are equal; if the context is missing, for example after
        /// cleanup removed it, the event is still published with version 0. It publishes with
        /// CancellationToken.None, so the handler's token cannot cancel a phase event.
        /// </summary>
        private async Task PublishPhaseChangeAsync(GameSessionId sessionId, GamePhase oldPhase, GamePhase newPhase, DateTimeOffset now)
        {
            if (oldPhase == newPhase)
                return; // No change needed

            GameSessionId normalized = NormalizeSessionId(sessionId);
            int version = 0;
            if (_sessions.TryGetValue(normalized, out SessionContext? ctx))
            {
                // Uses the same lock as TryGetPhase and SetPhaseAsync, so a reader never sees a
                // new phase with an old version.
                lock (ctx)
                {
                    ctx.Phase = newPhase;
                    ctx.PhaseVersion++;
                    ctx.LastSeen = now;
                    version = ctx.PhaseVersion;
                    _logger.LogInformation("PHASE[global] set session={Session} phase={Phase} ver={Ver}",
                        normalized, newPhase, ctx.PhaseVersion);
                }
            }

            var phaseEvent = new MatchPhaseChangedEvent(sessionId, oldPhase, newPhase, now, version);
            await _eventBus.PublishAsync(phaseEvent, CancellationToken.None);
            Interlocked.Increment(ref _phaseTransitionsPublished);
        }

        /// <summary>
        /// Computes its own cutoff from the current time and removes from the head while the head
        /// is older; with a 5 s window at t=12 s, the entries at 6, 8 and 11 s lose only the 6 s
        /// entry. It relies on entries being queued in time order.
        /// </summary>
        private static void TrimQueue(ConcurrentQueue<DateTimeOffset> queue, TimeSpan window)
        {
            var cutoff = DateTimeOffset.UtcNow - window;
            while (queue.TryPeek(out var ts) && ts < cutoff)
            {
                queue.TryDequeue(out _);
            }
        }

        private static void BoundQueue(ConcurrentQueue<DateTimeOffset> queue, int max)
        {
            // A cap of zero or less turns bounding off; with a cap of 3 and five entries, the two
            // oldest are removed.
            if (max <= 0) return;
            while (queue.Count > max && queue.TryDequeue(out _)) { }
        }
        
        private static TimeSpan ComputeWindowSpan(ConcurrentQueue<DateTimeOffset> queue)
        {
            if (queue.IsEmpty) return TimeSpan.Zero;

            // Min and Max over a snapshot, so the result does not depend on queue order.
            var arr = queue.ToArray();
            var min = arr.Min();
            var max = arr.Max();
            return max - min;
        }

        /// <summary>
        /// Runs on a timer thread; ConcurrentDictionary allows removal during enumeration, and any
        /// exception is logged at debug level so later ticks still run.
        /// </summary>
        private void Cleanup()
        {
            try
            {
                var now = DateTimeOffset.UtcNow;
                var gracePeriod = _options.CurrentValue.ContextCleanupGracePeriod;
                foreach (var kvp in _sessions)
                {
                    var sessionId = kvp.Key;
                    var ctx = kvp.Value;

                    // Remove sessions that have been inactive for longer than grace period
                    if ((now - ctx.LastSeen) > gracePeriod)
                    {
                        var inactiveMinutes = (now - ctx.LastSeen).TotalMinutes;
                        _logger.LogWarning("Removing stale session {SessionId} in phase {Phase} (LastSeen: {Age:F1}m ago, grace: {Grace:F1}m)", 
                            sessionId, ctx.Phase, inactiveMinutes, gracePeriod.TotalMinutes);
                        _sessions.TryRemove(sessionId, out _);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Coordinator cleanup failed");
            }
        }

        public void Dispose()
        {
            // Unsubscribes before stopping the timer; a cleanup callback already running is not
            // waited for.
            _subStart.Dispose();
            _subEnd.Dispose();
            _cleanupTimer.Dispose();
        }

        // === OBSERVABILITY: Metrics API ===

        public SessionDetectionCoordinatorMetrics GetMetrics()
        {
            // Each counter is read atomically on its own, but the set is not a single consistent
            // snapshot; SessionsActive also includes contexts created only by phase lookups.
            return new SessionDetectionCoordinatorMetrics
            {
                StartCandidatesReceived = Interlocked.Read(ref _startCandidatesReceived),
                StartsConfirmed = Interlocked.Read(ref _startsConfirmed),
                StartCandidatesDroppedByCooldown = Interlocked.Read(ref _startDropsCooldown),
                EndCandidatesReceived = Interlocked.Read(ref _endCandidatesReceived),
                EndsConfirmed = Interlocked.Read(ref _endsConfirmed),
                EndCandidatesDroppedByCooldown = Interlocked.Read(ref _endDropsCooldown),
                PhaseTransitionsPublished = Interlocked.Read(ref _phaseTransitionsPublished),
                SessionsActive = _sessions.Count
            };
        }

        // === UNIFIED PHASE MANAGEMENT ===

        /// <summary>
        /// Gets the current game phase for the specified session.
        /// Returns InLobby (and registers the session) if the session doesn't exist.
        /// This is the single authoritative source for phase information.
        /// </summary>
        public GamePhase GetCurrentPhase(GameSessionId sessionId)
        {
            // A hit returns the phase without a lock and without refreshing LastSeen.
            GameSessionId key = NormalizeSessionId(sessionId);
            if (_sessions.TryGetValue(key, out var ctx))
            {
                _logger.LogTrace("PHASE[global] get session={Session} phase={Phase}",
                    key, ctx.Phase);
                return ctx.Phase;
            }

            // Initialize with InLobby as default
            var newCtx = new SessionContext
            {
                Phase = GamePhase.InLobby,
                PhaseVersion = 0,
                LastSeen = DateTimeOffset.UtcNow
            };
            // On a miss, a fresh InLobby context is stored, so later candidates for this session
            // find it.
            _sessions[key] = newCtx;
            _logger.LogTrace("PHASE[global] get session={Session} MISS (created with InLobby)",
                key);
            return GamePhase.InLobby;
        }

        /// <summary>
        /// Attempts to get the phase and version for a session without creating a new one.
        /// Returns false if session doesn't exist.
        /// </summary>
        public bool TryGetPhase(GameSessionId sessionId, out GamePhase phase, out int version)
        {
            GameSessionId key = NormalizeSessionId(sessionId);
            if (_sessions.TryGetValue(key, out var ctx))
            {
                lock (ctx)
                {
                    // A hit refreshes LastSeen, so polling a session keeps Cleanup from removing
                    // it.
                    ctx.LastSeen = DateTimeOffset.UtcNow; // Update last seen on retrieval
                    phase = ctx.Phase;
                    version = ctx.PhaseVersion;
                }
                _logger.LogTrace("PHASE[global] get session={Session} phase={Phase} ver={Ver}",
                    key, phase, version);
                return true;
            }
            // A miss reports InLobby and version 0 without creating a context.
            phase = GamePhase.InLobby;
            version = 0;
            _logger.LogTrace("PHASE[global] get session={Session} MISS",
                key);
            return false;
        }

        /// <summary>
        /// Atomically sets the phase for a session with version tracking.
        /// Returns the new version and whether a change was made.
        /// Optionally validates expected current phase for CAS operations.
        /// </summary>
        public async Task<(int version, bool changed)> SetPhaseAsync(GameSessionId sessionId, GamePhase newPhase, GamePhase? expectedPhase = null, string reason = "")
        {
            // Creates the context if missing, then checks and changes the phase under its lock.
            // For example, with expectedPhase InMatch while the session is MatchEnding, it returns
            // the current version and false and publishes nothing.
            GameSessionId key = NormalizeSessionId(sessionId);
            // Get or create context
            var ctx = _sessions.GetOrAdd(key, _ => new SessionContext
            {
                Phase = GamePhase.InLobby,
                PhaseVersion = 0,
                LastSeen = DateTimeOffset.UtcNow
            });

            int version;
            bool changed;
            GamePhase oldPhase;

            lock (ctx)
            {
                // CAS check: if expectedPhase provided, validate current phase matches
                if (expectedPhase.HasValue && ctx.Phase != expectedPhase.Value)
                {
                    _logger.LogDebug("PHASE[global] CAS failed: expected={Expected} actual={Actual} session={Session}",
                        expectedPhase.Value, ctx.Phase, key);
                    return (ctx.PhaseVersion, false);
                }

                // No change requested
                if (ctx.Phase == newPhase)
                {
                    _logger.LogTrace("PHASE[global] no-op: already in {Phase} session={Session}",
                        newPhase, key);
                    return (ctx.PhaseVersion, false);
                }

                oldPhase = ctx.Phase;
                // Apply change atomically
                ctx.Phase = newPhase;
                ctx.PhaseVersion++;
                ctx.LastSeen = DateTimeOffset.UtcNow; // Update timestamp on phase changes
                version = ctx.PhaseVersion;
                changed = true;

                _logger.LogInformation("PHASE[global] SET session={Session} phase={NewPhase} (from {OldPhase}) ver={Ver} reason={Reason}",
                    key, newPhase, oldPhase, version, reason);
            }

            // Publish phase change event for external observers
            if (changed)
            {
                // Uses the normalized key and a fresh timestamp instead of the time captured
                // inside the lock.
                var phaseEvent = new MatchPhaseChangedEvent(key, oldPhase, newPhase, DateTimeOffset.UtcNow, version);
                await _eventBus.PublishAsync(phaseEvent, CancellationToken.None).ConfigureAwait(false);
                Interlocked.Increment(ref _phaseTransitionsPublished);
            }

            return (version, changed);
        }

        /// <summary>
        /// Returns its input unchanged; every dictionary access goes through it, so changing the
        /// key form only needs this one place.
        /// </summary>
        private GameSessionId NormalizeSessionId(GameSessionId sessionId) => sessionId;
    }
}
