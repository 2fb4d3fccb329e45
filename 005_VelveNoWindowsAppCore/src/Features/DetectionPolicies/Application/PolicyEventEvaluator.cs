/*
 * Turns detection frames into semantic events by checking them against a compiled detection
 * policy, keeping separate state for each session, and publishing the results on an event bus.
 * InitializeAsync must load a policy first. Until one is loaded, ProcessFrameAsync returns an
 * empty result and creates no session. For each frame, the policy's events are evaluated in policy
 * order, and an emit_on_change result whose captures have not changed is dropped. The data from
 * each result is merged into the session, and the session's state machine is driven by those
 * events and by its own timeouts. If the current state suspends detection, only
 * transition-category events are kept. Immediate events are published at once; the rest wait in
 * the session until EndSessionAsync publishes them.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using System.Text.Json;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Application;

/// <summary>
/// Evaluates detection frames against policy rules to emit semantic events.
/// Integrates with StateMachineInstance to drive transitions and timeouts.
/// </summary>
public sealed partial class PolicyEventEvaluator : IDisposable
{
    private readonly ILogger<PolicyEventEvaluator> _logger;
    private readonly IEventBus _eventBus;
    private readonly DetectionPolicyContentProvider _policyProvider;
    private readonly ITriggerCooldownTracker _cooldownTracker;
    private readonly IEventTtlCache _ttlCache;
    private readonly CatalogIntegration _catalogIntegration;
    private readonly IClock _clock;

    /// <summary>
    /// Null until InitializeAsync succeeds, and reset to null when it fails. Every frame-processing
    /// path checks this field first, and a null value means no evaluation takes place.
    /// </summary>
    private CompiledDetectionPolicy? _compiledPolicy;
    /// <summary>
    /// Copied into each new session's GameId when that session is created, with "unknown" used when
    /// it is null. It is also the fallback game id once a session has been removed.
    /// </summary>
    private string? _currentGameId;

    /// <summary>
    /// Maps a session id to its state, using the default case-sensitive string comparer. Sessions
    /// already in here keep the state machine instance that was built from whichever policy was
    /// loaded when they were created.
    /// </summary>
    private readonly Dictionary<string, SessionState> _sessions = new();
    /// <summary>
    /// Guards every lookup, insert and removal on the sessions dictionary. The SessionState objects
    /// themselves are read and changed outside this lock.
    /// </summary>
    private readonly object _sessionsLock = new();
    /// <summary>
    /// Mutable per-session state that lasts across frames until the session is replaced, ended or
    /// disposed.
    /// </summary>
    private sealed class SessionState
    {
        public required string SessionId { get; init; }
        public required DateTimeOffset StartTime { get; init; }
        public required string GameId { get; init; }
        /// <summary>
        /// Null when no loaded policy had a state machine at the time the session was created. In
        /// that case, transitions, timeouts and detection suspension are all skipped.
        /// </summary>
        public PolicyEventAdapters.StateMachineInstance? StateMachine { get; set; }
        public int ConsecutiveLobbyDetections { get; set; }
        /// <summary>
        /// Collects the data of every emitted result across frames, and a later value replaces an
        /// earlier one under the same key, ignoring case. ProcessFrameAsync hands this same
        /// dictionary to each frame's evidence context and returns a copy of it.
        /// </summary>
        public Dictionary<string, object?> Data { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds non-immediate results from every frame. They are published only by
        /// EndSessionAsync, in the order they were queued.
        /// </summary>
        public List<SemanticEventResult> PendingBatchedEvents { get; } = new();
        /// <summary>
        /// Cleared at the start of each frame, so it lists only the event ids synthesized by state
        /// transitions during the current frame.
        /// </summary>
        public List<string> FrameTransitionEvents { get; } = new();
        /// <summary>
        /// Per-event fingerprint of the most recent emitted capture set, used
        /// only by events marked emit_on_change. An ordinal comparison of the
        /// extracted capture values; null/absent means nothing has been
        /// emitted for this event type in this session yet.
        /// </summary>
        public Dictionary<string, string> LastEmittedFingerprints { get; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Passed to every frame's evidence context, so whatever the context records here carries
        /// over to later frames of the same session.
        /// </summary>
        public Dictionary<string, DateTimeOffset> EvidenceSeenAt { get; } = new(StringComparer.Ordinal);
    }

    public PolicyEventEvaluator(
        ILogger<PolicyEventEvaluator> logger,
        IEventBus eventBus,
        DetectionPolicyContentProvider policyProvider,
        ITriggerCooldownTracker cooldownTracker,
        IEventTtlCache ttlCache,
        CatalogIntegration catalogIntegration,
        IOptions<DetectionPolicyOptions> options,
        IClock? clock = null)
    {
        _logger = logger;
        _eventBus = eventBus;
        _policyProvider = policyProvider;
        _cooldownTracker = cooldownTracker;
        _ttlCache = ttlCache;
        _catalogIntegration = catalogIntegration;
        // An injected clock makes every timestamp in this class controllable. Without one, the
        // system clock is used.
        _clock = clock ?? new SystemClock();
    }

    /// <summary>
    /// Returns true only when a policy was found for the game. A missing policy or any exception
    /// leaves the evaluator without a policy and returns false.
    /// </summary>
    public async Task<bool> InitializeAsync(string gameId)
    {
        try
        {
            // The catalog is set up for the game before the policy is fetched. An exception here
            // ends initialization through the catch block below.
            await _catalogIntegration.InitializeAsync(gameId, CancellationToken.None);
            // The policy is resolved for the current host environment.
            var hostEnv = DetectionContext.FromEnvironment();
            // The policy returned depends on the host environment detected at the time of this
            // call.
            var policy = await _policyProvider.GetPolicyAsync(gameId, hostEnv);
            if (policy is null)
            {
                _logger.LogWarning("No detection policy found for game {GameId}", gameId);
                _compiledPolicy = null;
                return false;
            }

            // The policy and the game id are stored only on success. Sessions created from this
            // point on get this policy's state machine.
            _compiledPolicy = policy;
            _currentGameId = gameId;
            _logger.LogInformation(
                "Loaded detection policy v{Version} for {GameId} with {EventCount} semantic events and {StateCount} states",
                policy.PolicyVersion,
                gameId,
                policy.SemanticEvents.Count,
                policy.StateMachine?.States.Count ?? 0);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to initialize policy for game {GameId}", gameId);
            _compiledPolicy = null;
            return false;
        }
    }

    /// <summary>
    /// Processes a detection frame and returns detected events.
    /// Each session gets its own state machine instance.
    /// </summary>
    public async Task<PolicyEvaluationResult> ProcessFrameAsync(
        string sessionId,
        DetectionFrame frame,
        CancellationToken cancellationToken = default)
    {
        // Without a policy there is nothing to evaluate, so no session is created and nothing is
        // published.
        if (_compiledPolicy is null)
        {
            return PolicyEvaluationResult.Empty;
        }

        // A frame for an unknown session id creates the session on demand. That session has no
        // initial data, and its state machine starts in its default state.
        var session = GetOrCreateSession(sessionId);

        // Cleared here so that the result reports only the transition events from this frame.
        session.FrameTransitionEvents.Clear();

        // A single timestamp covers the whole frame: evaluation, the transitions driven by events,
        // the timeout check and the synthesized events.
        var now = _clock.UtcNow;
        var detectedEvents = new List<SemanticEventResult>();
        // Records, for each emit_on_change event whose fingerprint was updated this frame, the
        // fingerprint it held before (null if it had none). This lets the suspension step undo
        // those updates.
        var replacedFingerprints = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        // Create frame context early so we can inspect current ROI/Phase when tracing
        var context = new PolicyEventAdapters.FrameEvidenceContext(
            frame,
            session.Data,
            session.StateMachine?.CurrentState,
            now,
            _catalogIntegration,
            _compiledPolicy.Patterns,
            session.EvidenceSeenAt);

        // Results are collected in policy order. That order sets the publish order of immediate
        // events and decides which value wins when two events write the same data key.
        foreach (var semanticEvent in _compiledPolicy.SemanticEventsInPolicyOrder)
        {
            // Each event is evaluated inside its own try block, so one failing event is logged and
            // skipped without stopping the rest of the frame.
            try
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogTrace("EvalCtx: session={SessionId} frame={FrameId} phase={Phase} roi={ROI} state={State}", sessionId, context.CurrentFrameId, context.CurrentPhase, context.CurrentRoiSet, context.StateMachineState);
                }

                // If this is the special case for match_about_to_begin, emit a very detailed trace.
                if (semanticEvent.EventId == "match_about_to_begin")
                {
                    // Everything in this block is diagnostic logging at Trace level. It reads
                    // evidence but does not change how the event is evaluated.
                    if (_logger.IsEnabled(LogLevel.Trace))
                    {
                        _logger.LogTrace("Evaluating match_about_to_begin event for session {SessionId}, current phase: {Phase}, current ROI: {ROI}",
                            sessionId, context.CurrentPhase, context.CurrentRoiSet ?? "none");

                        // Log trigger definitions
                        for (var i = 0; i < semanticEvent.Triggers.Length; i++)
                        {
                            var trigger = semanticEvent.Triggers[i];
                            _logger.LogTrace("  Trigger[{Index}]: Type={Type}, RestrictedPhases={Phases}, RestrictedROIs={ROIs}, SameFrame={SF}, TimeWindow={TW}ms",
                                i,
                                trigger.Type,
                                trigger.Phases != null ? string.Join(",", trigger.Phases) : "any",
                                trigger.RoiSets != null ? string.Join(",", trigger.RoiSets) : "any",
                                trigger.SameFrame,
                                trigger.TimeWindow.TotalMilliseconds);
                        }

                        // Check what text/MATCH evidence is present in current frame for diagnostics
                        var topSamples = context.GetEvidence("text.top_status_bar").ToList();
                        // Lists the samples of the top status bar text, or notes that there are
                        // none.
                        if (topSamples.Count > 0)
                        {
                            foreach (var s in topSamples)
                            {
                                _logger.LogTrace("Found text.top_status_bar: '{Text}' with confidence {Confidence}", s.Value, s.Confidence);
                            }
                        }
                        else
                        {
                            _logger.LogTrace("No text.top_status_bar evidence found in frame for session {SessionId}", sessionId);
                        }

                        // Also list any generic text entries containing MATCH for broader searching
                        var allText = context.GetEvidence("text").ToList();
                        // Any generic text sample containing "MATCH" (case-insensitive) is logged
                        // and scored by TraceFuzzyMatching. That method logs nothing unless Debug
                        // is enabled.
                        foreach (var ts in allText)
                        {
                            if (ts.Value.Contains("MATCH", StringComparison.OrdinalIgnoreCase))
                            {
                                _logger.LogTrace("Found potential match text: '{Text}' in region {Region} with confidence {Confidence}",
                                    ts.Value, ts.Region ?? "unknown", ts.Confidence);

                                // Test fuzzy matching during diagnostics
                                TraceFuzzyMatching("match_about_to_begin", ts.Value, ts.Region);
                            }
                        }
                    }
                }

                // A null result means the event did not fire this frame. The shared cooldown
                // tracker and TTL cache are passed in so that evaluation can consult them.
                var result = semanticEvent.Evaluate(sessionId, context, _cooldownTracker, _ttlCache);
                if (semanticEvent.EventId == "match_about_to_begin")
                {
                    if (result is not null)
                    {
                        _logger.LogInformation("match_about_to_begin TRIGGERED for session {SessionId} with score {Score:F3}, trigger index {TriggerIndex}, data: {Data}",
                            sessionId, result.Score, result.TriggerIndex, System.Text.Json.JsonSerializer.Serialize(result.Data));
                    }
                    else if (_logger.IsEnabled(LogLevel.Trace))
                    {
                        _logger.LogTrace("match_about_to_begin evaluation FAILED for session {SessionId}. Analyzing triggers:", sessionId);
                        // Diagnostic replay: checks the cooldown and then the phase/ROI gate for
                        // each trigger, reporting the first gate that fails. A trigger that passes
                        // both is only reported as probably below MinConfidence; no score is
                        // computed here.
                        for (var i = 0; i < semanticEvent.Triggers.Length; i++)
                        {
                            var trigger = semanticEvent.Triggers[i];

                            // Check cooldown
                            var cooldownCheck = _cooldownTracker.CanFire(sessionId, semanticEvent.EventId, trigger.TriggerIndex, trigger.Cooldown, context.Timestamp);
                            if (!cooldownCheck)
                            {
                                _logger.LogTrace("  Trigger[{Index}] FAILED: On cooldown (duration={Duration}ms)", i, trigger.Cooldown.TotalMilliseconds);
                                continue;
                            }

                            // Check phase/ROI gating
                            var phaseCheck = trigger.AppliesTo(context.CurrentPhase, context.CurrentRoiSet);
                            if (!phaseCheck)
                            {
                                var expPhases = trigger.Phases != null ? string.Join(",", trigger.Phases) : "any";
                                var expRois = trigger.RoiSets != null ? string.Join(",", trigger.RoiSets) : "any";
                                _logger.LogTrace("  Trigger[{Index}] FAILED: Phase/ROI mismatch - CurrentPhase='{Phase}' (expected: {ExpPhases}), CurrentROI='{ROI}' (expected: {ExpROIs})",
                                    i, context.CurrentPhase, expPhases, context.CurrentRoiSet, expRois);
                                continue;
                            }

                            _logger.LogTrace("  Trigger[{Index}] evaluation would run but score likely below MinConfidence={MinConf}", i, semanticEvent.MinConfidence);
                        }

                        _logger.LogTrace("  Event config: MinConfidence={MinConf}, TTL={TTL}, OncePerPhase={Once}",
                            semanticEvent.MinConfidence, semanticEvent.Ttl, semanticEvent.OncePerPhase);
                    }
                }

                if (result is not null)
                {
                    // Emit-on-change events compare the fingerprint of their extracted captures
                    // with the last one stored for the session. For example, if map X was emitted
                    // earlier, another frame that extracts X is skipped, while a frame that
                    // extracts Y is emitted and Y becomes the stored fingerprint.
                    if (semanticEvent.EmitOnChange)
                    {
                        var fingerprint = result.ExtractorFingerprint();
                        if (session.LastEmittedFingerprints.TryGetValue(semanticEvent.EventId, out var previousFingerprint)
                            && string.Equals(previousFingerprint, fingerprint, StringComparison.Ordinal))
                        {
                            _logger.LogTrace("Suppressed unchanged emit_on_change event {EventId} for session {SessionId}",
                                semanticEvent.EventId, sessionId);
                            // A suppressed result is dropped completely: it is not added, its data
                            // is not merged, and it is not queued.
                            continue;
                        }

                        // The previous fingerprint, or null when there was none, is saved before
                        // it is overwritten, so a later suspension can restore it.
                        replacedFingerprints[semanticEvent.EventId] = previousFingerprint;
                        session.LastEmittedFingerprints[semanticEvent.EventId] = fingerprint;
                    }

                    detectedEvents.Add(result);

                    // The data is merged before the suspension check. Because of this, session
                    // data keeps values from events that this frame later drops.
                    foreach (var (key, value) in result.Data)
                    {
                        session.Data[key] = value;
                    }

                    // Log critical events
                    if (result.EventId == "match_about_to_begin")
                    {
                        _logger.LogInformation("Match about to begin detected for {SessionId}", sessionId);
                    }
                    else if (result.EventId == "map_mode_captured")
                    {
                        // Map and mode are read from the result data for logging, and "unknown" is
                        // shown when either is missing or null.
                        var map = result.Data.TryGetValue("map", out var mapVal) ? mapVal?.ToString() : null;
                        var mode = result.Data.TryGetValue("mode", out var modeVal) ? modeVal?.ToString() : null;
                        _logger.LogInformation("Map/mode captured for {SessionId} - Map: {Map}, Mode: {Mode}", sessionId, map ?? "unknown", mode ?? "unknown");
                    }
                    else if (result.EventId == "match_ended")
                    {
                        // The remaining branches only choose how the result is logged. A lobby
                        // detection scoring at least 0.60 is not traced, and events not named here
                        // get a Debug trace.
                        _logger.LogInformation("Match ended detected for {SessionId}", sessionId);
                    }
                    else if (result.EventId == "lobby_detected" && result.Score >= 0.60f)
                    {
                        // Confident lobby detections are not traced.
                    }
                    else
                    {
                        // Detailed trace logging at Debug
                        LogDetectionTrace(result, sessionId, frame.FrameNumber);
                    }
                }
            }
            catch (Exception ex)
            {
                // Changes already made before the exception, such as a fingerprint update or
                // merged data, are kept.
                _logger.LogError(ex, "Error evaluating semantic event {EventId} for session {SessionId}", semanticEvent.EventId, sessionId);
            }
        }

        // Transitions driven by events run only when at least one event was detected and the
        // session has a state machine. They use the same frame timestamp.
        if (detectedEvents.Count > 0 && session.StateMachine is not null)
        {
            await ProcessStateTransitionsAsync(session, detectedEvents, now, cancellationToken);
        }

        // Check for timeouts
        if (session.StateMachine is not null)
        {
            // Checked on every frame, including frames with no detections. It runs after the
            // transitions driven by events, so it measures the timeout of whatever state those
            // transitions left.
            var (shouldTimeout, timeoutTarget) = session.StateMachine.CheckTimeout(now);
            if (shouldTimeout && !string.IsNullOrEmpty(timeoutTarget))
            {
                // Captured before the transition because CurrentState changes once Transition
                // succeeds.
                var previousState = session.StateMachine.CurrentState;

                _logger.LogInformation(
                    "State timeout triggered for {SessionId}: transitioning from {CurrentState} to {TargetState} after timeout",
                    session.SessionId, previousState, timeoutTarget);

                // When the transition fails, no events are emitted for this timeout.
                var (success, transitionEvents) = session.StateMachine.Transition(timeoutTarget, now);
                if (success)
                {
                    // Check if the state we are transitioning FROM had timeout_emit events
                    if (session.StateMachine.TryGetTimeoutEmit(previousState, out var timeoutEvents))
                    {
                        // The timeout_emit events of the state being left are appended after the
                        // transition's own events.
                        transitionEvents.AddRange(timeoutEvents);
                        _logger.LogDebug(
                            "Timeout transition from {CurrentState} to {TargetState} emitting timeout events: {Events}",
                            previousState, timeoutTarget, string.Join(", ", timeoutEvents));
                    }

                    // The current frame's detections are passed in so that an event already
                    // detected naturally as immediate is not synthesized a second time.
                    EmitTransitionEvents(session, transitionEvents, now, detectedEvents);

                    // Check if this was a critical timeout event
                    if (previousState == "awaiting_map_capture" && timeoutTarget == "monitoring_match")
                    {
                        // Leaving awaiting_map_capture for monitoring_match through a timeout is
                        // logged as a warning, because the match started without map/mode data
                        // having been captured.
                        _logger.LogWarning(
                            "Match started via timeout for {SessionId} - OCR failed to detect map/mode within timeout period",
                            session.SessionId);
                    }
                }
            }
        }

        // Check if detection should be suspended in current state
        if (IsDetectionSuspended(session))
        {
            // Keep transition events, drop the rest
            var suppressedLifecycleEvents = detectedEvents
                .Where(e => !IsTitleSwitch(e))
                .Select(e => e.EventId)
                .ToList();

            // Suspension depends on the state the machine is in after this frame's transitions and
            // timeout. The branch does nothing when every detected event is a transition-category
            // event.
            if (suppressedLifecycleEvents.Count > 0)
            {
                _logger.LogDebug(
                    "Detection suspended in state {State} for session {SessionId}: not publishing {Events}",
                    session.StateMachine!.CurrentState, sessionId,
                    string.Join(", ", suppressedLifecycleEvents));
                // Undoes this frame's fingerprint updates for dropped events so they do not count
                // as emitted. A prior null means no earlier fingerprint existed, so the entry is
                // removed. Otherwise the earlier fingerprint is restored, and the same capture
                // will emit once detection resumes.
                foreach (var suppressedId in suppressedLifecycleEvents)
                {
                    if (!replacedFingerprints.TryGetValue(suppressedId, out var priorFingerprint)) continue;
                    if (priorFingerprint is null) session.LastEmittedFingerprints.Remove(suppressedId);
                    else session.LastEmittedFingerprints[suppressedId] = priorFingerprint;
                }
                // Only transition-category results survive suspension. They then go through the
                // same split into immediate and batched events below.
                detectedEvents = detectedEvents.Where(IsTitleSwitch).ToList();
            }
        }

        // Publish events
        // Filter to only Immediate events for direct emission
        // Non-immediate events are batched and emitted on session end
        var immediateEvents = detectedEvents.Where(e => e.Immediate).ToList();
        // Non-immediate events are not published during this frame, but they still appear in the
        // returned DetectedEvents.
        var batchedEvents = detectedEvents.Where(e => !e.Immediate).ToList();

        // Emit immediate events directly - using await to propagate to callers
        foreach (var evt in immediateEvents)
        {
            // Published one after another in policy order, each awaited. EmitSemanticEventAsync
            // logs its own failures, so one failed publish does not stop the others.
            await EmitSemanticEventAsync(evt, sessionId, frame.FrameNumber);
        }

        // Held until EndSessionAsync. A session that is replaced by StartSession, or cleared by
        // Dispose, loses these without publishing them.
        session.PendingBatchedEvents.AddRange(batchedEvents);

        // The transition list and the session data are returned as new collections, so changing
        // them does not affect the session. The data values themselves are shared.
        return new PolicyEvaluationResult
        {
            DetectedEvents = detectedEvents,
            StateTransitionEvents = session.FrameTransitionEvents.ToList(),
            CurrentState = session.StateMachine?.CurrentState,
            SessionData = new Dictionary<string, object?>(session.Data),
            PolicyVersion = _compiledPolicy.PolicyVersion
        };
    }

    /// <summary>
    /// Checks whether <paramref name="text"/> matches a catalog entry that
    /// <paramref name="catalogRef"/> accepts. A reference the catalog does not
    /// support always matches. <paramref name="allowedIds"/> optionally limits
    /// the entries considered.
    /// </summary>
    public bool MatchesCatalog(
        string text,
        string? catalogRef,
        int fuzzyThreshold,
        IReadOnlySet<string>? allowedIds = null)
    {
        // Short-circuits: a reference the catalog does not support counts as a match without any
        // fuzzy lookup being done.
        return !_catalogIntegration.SupportsReference(catalogRef)
               || _catalogIntegration.ResolveFuzzy(text, catalogRef, fuzzyThreshold, out _, allowedIds) is not null;
    }

    /// <summary>
    /// Starts a new policy evaluation session.
    /// </summary>
    public void StartSession(string sessionId, string? initialState = null, IReadOnlyDictionary<string, object?>? initialData = null)
    {
        lock (_sessionsLock)
        {
            // Restarting an existing id discards that session's data, fingerprints and pending
            // batched events without publishing any of them.
            if (_sessions.ContainsKey(sessionId))
            {
                _sessions.Remove(sessionId);
            }

            var state = new SessionState
            {
                SessionId = sessionId,
                StartTime = _clock.UtcNow,
                GameId = _currentGameId ?? "unknown",
            };
            // Keys from the initial data that differ only in case end up as one entry, and the
            // last value wins.
            foreach (var kvp in initialData ?? new Dictionary<string, object?>())
                state.Data[kvp.Key] = kvp.Value;

            // The optional initial state is given only to a session started here. Sessions created
            // on demand always begin in the machine's default state.
            if (_compiledPolicy?.StateMachine is not null)
            {
                state.StateMachine = new PolicyEventAdapters.StateMachineInstance(
                    _compiledPolicy.StateMachine,
                    _logger,
                    _clock.UtcNow,
                    initialState);
            }

            _sessions[sessionId] = state;
            _logger.LogInformation(
                "Started policy evaluation session {SessionId} with state machine: {HasStateMachine}",
                sessionId, state.StateMachine is not null);
        }
    }

    /// <summary>
    /// Ends a policy evaluation session and publishes pending batched events.
    /// </summary>
    public async Task EndSessionAsync(string sessionId)
    {
        SessionState? session;

        lock (_sessionsLock)
        {
            // The session is removed under the lock before any awaited publish. A frame arriving
            // afterwards with the same id creates a fresh session.
            _sessions.Remove(sessionId, out session);
        }

        if (session is not null)
        {
            // Cooldown and TTL tracking for this id are cleared, so a later session reusing the id
            // starts without leftover cooldowns or cached events.
            _cooldownTracker.ClearSession(sessionId);
            _ttlCache.ClearSession(sessionId);

            // Emit remaining pending batched events with the proper sessionId
            foreach (var pendingEvent in session.PendingBatchedEvents)
            {
                // Frame number 0 marks these as published at session end. Because the session has
                // already been removed, the published GameId falls back to the evaluator's current
                // game id.
                await EmitSemanticEventAsync(pendingEvent, sessionId, 0);
            }

            var duration = _clock.UtcNow - session.StartTime;
            // The count covers every queued event, including any whose publish failed and was only
            // logged.
            _logger.LogInformation(
                "Ended policy evaluation session {SessionId} after {Duration:g}, emitted {EventCount} pending events",
                sessionId, duration, session.PendingBatchedEvents.Count);
        }
    }

    public void Dispose()
    {
        lock (_sessionsLock)
        {
            // Sessions are cleared without publishing their pending batched events.
            _sessions.Clear();
        }
    }

    private bool IsDetectionSuspended(SessionState session)
    {
        // The current state name is lowercased before it is looked up in the policy's states. No
        // state machine, no loaded policy or an unknown state all mean detection is not suspended.
        if (session.StateMachine is not null &&
            _compiledPolicy?.StateMachine?.States.TryGetValue(session.StateMachine.CurrentState.ToLowerInvariant(), out var state) == true)
        {
            return state.SuspendDetection;
        }
        return false;
    }

    private static bool IsTitleSwitch(SemanticEventResult result)
    {
        // Results whose category is "transition" (case-insensitive) are the only ones that survive
        // detection suspension.
        return string.Equals(result.Category, "transition", StringComparison.OrdinalIgnoreCase);
    }

    private SessionState GetOrCreateSession(string sessionId)
    {
        lock (_sessionsLock)
        {
            // Runs while the sessions lock is held, so two frames arriving at the same time for a
            // new id share one session.
            if (!_sessions.TryGetValue(sessionId, out var session))
            {
                session = new SessionState
                {
                    SessionId = sessionId,
                    StartTime = _clock.UtcNow,
                    GameId = _currentGameId ?? "unknown",
                };
                if (_compiledPolicy?.StateMachine is not null)
                {
                    session.StateMachine = new PolicyEventAdapters.StateMachineInstance(
                        _compiledPolicy.StateMachine,
                        _logger,
                        _clock.UtcNow);
                }
                _sessions[sessionId] = session;
                _logger.LogDebug("Created new session {SessionId} on demand", sessionId);
            }

            return session;
        }
    }

    /// <summary>Publishes a <see cref="MatchAbortDetected"/> for the session.</summary>
    private async Task PublishMatchAbortAsync(
        SessionState session,
        string fromState,
        string triggeringEvent,
        bool discard,
        DateTimeOffset now,
        CancellationToken cancellationToken)
    {
        // The discard flag only changes the logged action name and the Discard field on the
        // published event.
        _logger.LogInformation(
            "Policy aborted the match in state {State} on {Event} for session {SessionId} ({Action})",
            fromState, triggeringEvent, session.SessionId, discard ? "discard_match" : "abort_match");
        try
        {
            await _eventBus.PublishAsync(new MatchAbortDetected
            {
                SessionId = session.SessionId,
                GameId = session.GameId,
                FromState = fromState,
                TriggeringEvent = triggeringEvent,
                MinMatchDuration = _compiledPolicy?.MinMatchDuration,
                Discard = discard,
                Timestamp = now,
                PolicyVersion = _compiledPolicy?.PolicyVersion
            }, cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Failed to publish the match abort for session {SessionId}", session.SessionId);
        }
    }

    private void EmitTransitionEvents(SessionState session, List<string> eventIds, DateTimeOffset now, IReadOnlyCollection<SemanticEventResult> detectedThisFrame)
    {
        // Without loaded semantic events, no event id can be resolved, so nothing is synthesized.
        if (_compiledPolicy?.SemanticEvents is null) return;

        foreach (var eventId in eventIds)
        {
            // If natural detection already caught it this frame (immediate events), don't synthesize a duplicate
            if (detectedThisFrame.Any(e => e.Immediate && string.Equals(e.EventId, eventId, StringComparison.OrdinalIgnoreCase)))
            {
                _logger.LogDebug("Not synthesizing {EventId} for state {State}: detected naturally this frame (session {SessionId})",
                    eventId, session.StateMachine?.CurrentState ?? "unknown", session.SessionId);
                continue;
            }

            // Ids that are not defined in the policy are ignored without any log. Only ids that
            // are actually synthesized are recorded as this frame's transition events.
            if (_compiledPolicy.SemanticEvents.TryGetValue(eventId, out var evt))
            {
                session.FrameTransitionEvents.Add(eventId);
                // A synthetic result has score 1.0, trigger index -1, is always immediate, and
                // records the state reached. It is published on a background task that is not
                // awaited, so its order relative to this frame's other publishes is not fixed. It
                // also never enters the detected list, so suspension does not remove it.
                var syntheticResult = new SemanticEventResult(
                    eventId,
                    evt.Name,
                    evt.Category,
                    evt.Priority,
                    1.0f,
                    -1,
                    new Dictionary<string, object?>
                    {
                        ["triggered_by"] = "state_transition",
                        ["state"] = session.StateMachine?.CurrentState ?? "unknown",
                        ["synthetic"] = true
                    },
                    now,
                    true);

                // Emit but don't wait (state transitions can trigger events, but we don't want to block)
                _ = Task.Run(async () => await EmitSemanticEventAsync(syntheticResult, session.SessionId, 0));
            }
        }
    }

    /// <summary>
    /// Debug diagnostics for fuzzy matching: lists the event's triggers and, for
    /// match_about_to_begin, scores the sample against the known match-start phrases.
    /// </summary>
    private void TraceFuzzyMatching(string eventId, string sampleText, string? region = null)
    {
        // Logs nothing unless Debug is enabled and the event exists in the loaded policy.
        if (!_logger.IsEnabled(LogLevel.Debug) || _compiledPolicy?.SemanticEvents is null ||
            !_compiledPolicy.SemanticEvents.TryGetValue(eventId, out var compiledEvent)) return;

        _logger.LogDebug("Tracing fuzzy matching for event {EventId}, sample: '{Sample}' in region {Region}",
            eventId, sampleText, region ?? "any");

        foreach (var trigger in compiledEvent.Triggers)
        {
            _logger.LogDebug("  Trigger {Index} applies to phases: {Phases}, ROIs: {ROIs}",
                trigger.TriggerIndex,
                trigger.Phases != null ? string.Join(",", trigger.Phases) : "any",
                trigger.RoiSets != null ? string.Join(",", trigger.RoiSets) : "any");
        }

        if (eventId == "match_about_to_begin")
        {
            // Helper to log scores
            int Score(string a, string b) => Common.StringSimilarity.GetSimilarityPercentage(a, b);
            // Scores the sample against two fixed phrases with a similarity percentage and only
            // logs the numbers. The 75% mentioned in the log text is not checked here.
            foreach (var tgt in new[] { "MATCH BEGINNING", "MATCH STARTING" })
            {
                var score = Score(sampleText, tgt);
                _logger.LogDebug("  Fuzzy score: '{Sample}' vs '{Pattern}' = {Score}% (threshold typically 75%)",
                    sampleText, tgt, score);
            }
        }
    }

    private async Task EmitSemanticEventAsync(SemanticEventResult result, string sessionId, long frameTicks)
    {
        try
        {
            SessionState? session = null;
            // The session is looked up only to get its GameId. A session that has been removed
            // falls back to the current game id, or to "unknown".
            lock (_sessionsLock)
            {
                _sessions.TryGetValue(sessionId, out session);
            }

            var dataDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (result.Data is not null)
            {
                foreach (var kvp in result.Data)
                {
                    // Every data value is turned into a string, and a null value becomes an empty
                    // string.
                    dataDict[kvp.Key] = kvp.Value?.ToString() ?? string.Empty;
                }
            }

            // Include GameId in extracted data for consumers
            var gameId = session?.GameId ?? _currentGameId ?? "unknown";
            // Written last, so it replaces any data key named GameId in any letter case.
            dataDict["GameId"] = gameId;

            var evt = SemanticEventDetected.FromEvaluationResult(
                sessionId,
                result.EventId,
                result.Name,
                result.Category,
                result.Score,
                dataDict,
                _compiledPolicy?.PolicyVersion,
                result.Timestamp,
                frameTicks,
                result.Priority,
                result.Immediate);

            // Published without a cancellation token. The awaited call returns before the success
            // log below is written.
            await _eventBus.PublishAsync(evt);
            _logger.LogInformation(
                "Emitted semantic event: {EventId} ({Name}) [cat={Category}, score={Score:F2}, priority={Priority}]",
                result.EventId,
                result.Name,
                result.Category,
                result.Score,
                result.Priority);
        }
        catch (Exception ex)
        {
            // Failures are logged and not rethrown, so the frame loop and the end-of-session flush
            // carry on.
            _logger.LogError(ex, "Failed to emit semantic event {EventId} for session {SessionId}", result.EventId, sessionId);
        }
    }

    private void LogDetectionTrace(SemanticEventResult evt, string sessionId, long frameNumber)
    {
        // The whole trace is skipped below Debug, and that includes the score log at Information
        // level further down.
        if (!_logger.IsEnabled(LogLevel.Debug))
        {
            return;
        }

        SessionState? session = null;
        lock (_sessionsLock)
        {
            _sessions.TryGetValue(sessionId, out session);
        }

        // Events whose id contains "score" trace all of their data. Other events trace only the
        // keys starting with "evidence.".
        var isScoreEvent = evt.EventId.Contains("score", StringComparison.OrdinalIgnoreCase);

        var extractedData = isScoreEvent
            ? evt.Data.ToDictionary(kvp => kvp.Key, kvp => kvp.Value)
            : evt.Data.Where(kvp => kvp.Key.StartsWith("evidence.")).ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        // The trace id combines session, frame and event, so session s1 at frame 42 firing
        // match_ended gives "s1:42:match_ended".
        var trace = new
        {
            sessionId,
            frameNumber,
            eventId = evt.EventId,
            name = evt.Name,
            category = evt.Category,
            score = evt.Score,
            priority = evt.Priority,
            triggerIndex = evt.TriggerIndex,
            immediate = evt.Immediate,
            extractedData = extractedData,
            timestamp = _clock.UtcNow,
            gameId = session?.GameId ?? _currentGameId ?? "unknown",
            stateMachineState = session?.StateMachine?.CurrentState ?? "unknown",
            roiSetId = evt.Data.TryGetValue("roi_set_id", out var rv) ? rv?.ToString() : null,
            traceId = $"{sessionId}:{frameNumber}:{evt.EventId}",
            policyVersion = _compiledPolicy?.PolicyVersion
        };

        _logger.LogDebug("Detection Trace: {Trace}", JsonSerializer.Serialize(trace));

        // Additional score-specific logging
        if (isScoreEvent)
        {
            // Logged at Information level, but only reached when Debug is enabled, because of the
            // early return above.
            _logger.LogInformation("[SCORE_EXTRACT] Event '{EventId}' for session {SessionId}: ExtractedData={Data}",
                evt.EventId, sessionId, JsonSerializer.Serialize(extractedData));
        }
    }
}
