using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Manages match lifecycle state with debouncing and confidence thresholding.
/// </summary>
public sealed partial class MatchStateManager : IStartupParticipant, IAsyncDisposable, IMatchStateManager, IMatchStateProvider
{
    /// <summary>
    /// Handles a new match detection.
    /// This method is called on every match detection event from the detection layer.
    /// It implements debouncing to confirm matches only after a stable detection period.
    /// 
    /// State transitions:
    /// - Idle -> Pending: First detection received (MatchDetected emitted)
    /// - Started state: detections are ignored
    /// </summary>
    /// <param name="gameMode">The detected game mode string.</param>
    /// <param name="sessionId">The current game session ID.</param>
    /// <param name="confidence">The detection confidence (0.0-1.0).</param>
    /// <param name="mapName">Optional map name if detected.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task OnMatchDetectedAsync(
        string gameMode,
        GameSessionId sessionId,
        DetectionConfidence confidence,
        string? mapName = null,
        CancellationToken ct = default)
    {
        if (_disposed)
            return;

        var now = _clock.UtcNow;
        MatchDetected detectedEvent;

        lock (_stateLock)
        {
            // Skip if already in active match
            if (_currentMatch?.State == MatchLifecycleState.Started)
            {
                _logger.LogDebug(
                    "Ignoring detection during active match {MatchId} (mode: {GameMode}, confidence: {Confidence})",
                    _currentMatch.MatchId,
                    gameMode,
                    confidence.Value);
                return;
            }

            // The sequence advances for every detection outside an active match, including ones
            // then rejected for low confidence, so DetectedSequence values on published events can
            // have gaps.
            _detectionSequence++;

            // Check confidence threshold
            if (confidence.Value < _options.MinConfidenceThreshold)
            {
                _logger.LogDebug(
                    "Detection below threshold: {Confidence} < {Threshold} (mode: {GameMode})",
                    confidence.Value,
                    _options.MinConfidenceThreshold,
                    gameMode);
                // A low-confidence detection clears the debounce state, so a pending match needs
                // an unbroken run of detections at or above the threshold before it is confirmed.
                ResetDebounceState();
                return;
            }

            // Check if this is a new match or update to existing pending match
            if (_currentMatch == null || _currentMatch.State != MatchLifecycleState.Pending)
            {
                // New match detected - create new match state
                var matchId = MatchId.New();
                _currentMatch = new MatchState
                {
                    MatchId = matchId,
                    SessionId = sessionId,
                    Game = "unknown",
                    GameMode = gameMode,
                    ModeId = ResolveModeId("unknown", gameMode),
                    MapName = mapName,
                    State = MatchLifecycleState.Pending,
                    FirstDetectionTime = now,
                    LastDetectionTime = now,
                    DetectionCount = 1,
                    LastConfidence = confidence
                };

                _logger.LogInformation(
                    "New match detected: {MatchId} (mode: {GameMode}, map: {MapName}, confidence: {Confidence})",
                    matchId,
                    gameMode,
                    mapName ?? "unknown",
                    confidence.Value);
            }
            else
            {
                // Update existing pending match with new detection. Re-resolve the stable ModeId so a
                // later detection can refine the first one.
                _currentMatch = _currentMatch with
                {
                    GameMode = gameMode,
                    ModeId = ResolveModeId(_currentMatch.Game, gameMode),
                    MapName = mapName ?? _currentMatch.MapName,
                    LastDetectionTime = now,
                    DetectionCount = _currentMatch.DetectionCount + 1,
                    LastConfidence = confidence
                };
            }

            // Emit MatchDetected event for diagnostics (on every detection)
            detectedEvent = new MatchDetected(
                SessionId: sessionId,
                MatchId: _currentMatch.MatchId,
                GameMode: gameMode,
                MapName: mapName,
                Confidence: confidence,
                DetectedSequence: _detectionSequence,
                Timestamp: now,
                EventId: Guid.NewGuid(),
                Version: 1,
                CorrelationId: _currentMatch.MatchId.Value,
                CausationId: null);

            // Start or restart debounce timer
            _debounceTimer?.Dispose();
            // One-shot timer: each new detection disposes and recreates it, so confirmation
            // happens only after DebounceDelay passes with no further detection. The snapshot
            // passed as state is what the callback compares against.
            _debounceTimer = new Timer(
                OnDebounceElapsed,
                _currentMatch,
                _options.DebounceDelay,
                Timeout.InfiniteTimeSpan);
        }

        // Emit event outside lock to prevent deadlocks
        await _eventBus.PublishAsync(detectedEvent, ct).ConfigureAwait(false);

        _logger.LogDebug(
            "Published MatchDetected #{Sequence} for {MatchId} (confidence: {Confidence})",
            detectedEvent.DetectedSequence,
            detectedEvent.MatchId,
            confidence.Value);
    }

    /// <summary>
    /// Handles match end detection.
    /// This method is called when the detection layer signals a match has ended.
    /// 
    /// State transitions:
    /// - Started -> Ending: Match end signal received, MatchEnded emitted
    /// </summary>
    /// <param name="outcome">The match outcome.</param>
    /// <param name="endReason">The detector/signal that produced the match-end decision.</param>
    /// <param name="ct">Cancellation token.</param>
    public async Task OnMatchEndedAsync(MatchOutcome outcome, string? endReason = null, CancellationToken ct = default)
    {
        if (_disposed)
            return;

        MatchState? activeMatch;
        lock (_stateLock)
        {
            activeMatch = _currentMatch;
            // Only a Started match can be ended here; Pending, Ending or no match gives a warning
            // and no event.
            if (activeMatch?.State != MatchLifecycleState.Started)
            {
                _logger.LogWarning(
                    "Match end detected but no active match (outcome: {Outcome}, reason: {Reason})",
                    outcome,
                    endReason);
                return;
            }

            // The state moves to Ending under the lock before publishing, so a second end signal
            // racing this one sees a non-Started match and returns early.
            _currentMatch = activeMatch with { State = MatchLifecycleState.Ending };
            _timeoutTimer?.Dispose();
            _timeoutTimer = null;
        }

        var now = _clock.UtcNow;

        _logger.LogInformation(
            "Match {MatchId} ended: {Outcome} (reason: {Reason}, duration: {Duration})",
            activeMatch.MatchId,
            outcome,
            endReason,
            now - activeMatch.StartedTime!.Value);

        var endedEvent = new MatchEnded(
            activeMatch.SessionId,
            activeMatch.MatchId,
            outcome,
            endReason,
            now,
            Guid.NewGuid(),
            1,
            CorrelationId: activeMatch.MatchId.Value);

        await _eventBus.PublishAsync(endedEvent, ct).ConfigureAwait(false);

        // Incremented without Interlocked, unlike the increment in the phase path.
        _totalMatchesEnded++;
    }

    /// <summary>
    /// Confirms a pending match and emits MatchStarted.
    /// </summary>
    /// <param name="state">The match state object.</param>
    private async Task OnDebounceTimerElapsed(object? state)
    {
        try
        {
            var match = (MatchState?)state;
            if (match is null)
                return;

            MatchStarted? startedEvent = null;

            lock (_stateLock)
            {
                // The timer captured the match as it was when scheduled, so this rejects a
                // callback whose match has since been replaced, reset or already started; a
                // detection that restarts the debounce disposes the old timer, but a callback
                // already running can still arrive here.
                if (_currentMatch?.MatchId != match.MatchId || _currentMatch.State != MatchLifecycleState.Pending)
                    return;

                var now = _clock.UtcNow;

                // Builds from the captured snapshot rather than _currentMatch, so fields changed
                // by detections after this timer was scheduled are not carried into the started
                // state.
                _currentMatch = match with
                {
                    State = MatchLifecycleState.Started,
                    StartedTime = now,
                };

                Interlocked.Increment(ref _totalMatchesStarted);

                // Start match timeout timer
                var matchTimeout = _options.MaxMatchDuration <= TimeSpan.Zero
                    ? TimeSpan.FromHours(2)
                    : _options.MaxMatchDuration;

                _timeoutTimer?.Dispose();
                _timeoutTimer = new Timer(
                    OnMatchTimeout,
                    _currentMatch,
                    matchTimeout,
                    Timeout.InfiniteTimeSpan);

                startedEvent = new MatchStarted(
                    SessionId: match.SessionId,
                    MatchId: match.MatchId,
                    GameMode: match.GameMode,
                    MapName: match.MapName,
                    PlayerCount: null,
                    DebounceDelay: _options.DebounceDelay <= TimeSpan.Zero
                        ? TimeSpan.FromSeconds(3)
                        : _options.DebounceDelay,
                    Timestamp: now,
                    EventId: Guid.NewGuid(),
                    Version: 1,
                    CorrelationId: match.MatchId.Value,
                    CausationId: null)
                {
                    ModeVariant = match.ModeVariant,
                };

                _logger.LogInformation(
                    "Match {MatchId} confirmed after {Delay}ms debounce ({Count} detections, confidence: {Confidence})",
                    match.MatchId,
                    (_options.DebounceDelay <= TimeSpan.Zero ? TimeSpan.FromSeconds(3) : _options.DebounceDelay).TotalMilliseconds,
                    match.DetectionCount,
                    match.LastConfidence.Value);
            }

            if (startedEvent is not null)
            {
                // Published with CancellationToken.None because a timer callback has no caller
                // token to honour.
                await _eventBus.PublishAsync(startedEvent, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnDebounceElapsed");
        }
    }

    /// <summary>
    /// Handles phase change notifications.
    /// Tracks the current phase and, when the game leaves a match phase for the lobby or menus,
    /// ends the current match.
    /// </summary>
    public async Task OnPhaseChangedAsync(MatchPhaseChangedEvent e, CancellationToken ct = default)
    {
        if (_disposed)
            return;

        _logger.LogDebug(
            "MatchStateManager received phase change: {OldPhase} -> {NewPhase} for session {SessionId}",
            e.OldPhase,
            e.NewPhase,
            e.SessionId);

        MatchState? currentMatch;
        lock (_stateLock)
        {
            // The phase is recorded before any ending, so readers of _phase see the new phase even
            // while the match end is still being published.
            _phase = e.NewPhase;

            if (e.NewPhase == GamePhase.InMatch)
            {
                _inMatchSince = e.Timestamp;

                // If we already have a match (detected before phase change), update its
                // ActiveSince to reflect when the game was actually active for recording.
                currentMatch = _currentMatch;
                // Only a Started match with no ActiveSince gets it set; the first InMatch
                // timestamp wins, and a Pending match is left unchanged.
                if (currentMatch is { State: MatchLifecycleState.Started })
                {
                    if (currentMatch.ActiveSince == null)
                    {
                        _currentMatch = _currentMatch with
                        {
                            ActiveSince = e.Timestamp,
                        };
                    }
                }
            }
        }

        // Game returned from a match phase to the lobby or menus.
        // Outside the state lock so the end path can run asynchronously.
        if (e.OldPhase is GamePhase.InMatch or GamePhase.MatchStarting or GamePhase.MatchEnding
            && e.NewPhase is GamePhase.InLobby or GamePhase.InMenus)
        {
            // Only a return to the lobby stops recording; going to the menus ends the match but
            // leaves recording running.
            await EndMatchForPhaseAsync(stopRecording: e.NewPhase == GamePhase.InLobby, ct);
        }
    }

    /// <summary>
    /// Ends the current match in response to a lobby or menu phase transition. There is no useful
    /// match result in that case, so the match is ended with <see cref="MatchOutcome.Unknown"/>.
    /// When <paramref name="stopRecording"/> is <c>true</c>, end-of-match intents are emitted as well.
    /// </summary>
    private async Task EndMatchForPhaseAsync(bool stopRecording, CancellationToken ct)
    {
        MatchEnded? endedEvent = null;
        string? gameName = null;

        // A match an earlier transition or timeout already ended is not ended again, but a return
        // to the lobby still emits its end-of-match intents, which seal it and stop its recording.
        MatchState? endedBefore;
        lock (_stateLock)
        {
            endedBefore = _currentMatch?.State == MatchLifecycleState.Ending ? _currentMatch : null;
        }
        if (stopRecording && endedBefore != null)
        {
            await EmitEndOfMatchIntentsAsync(endedBefore.SessionId, endedBefore.MatchId, endedBefore.Game, EarlyExitFinalizationWindow, ct);
            return;
        }

        lock (_stateLock)
        {
            // Any current match not already Ending is ended here, including a Pending one.
            if (_currentMatch == null || _currentMatch.State == MatchLifecycleState.Ending)
            {
                _logger.LogDebug("No active match to end for phase change");
                return;
            }

            // A match marked as discarded is neither ended nor published as a partial match.
            if (_discardedMatchId == _currentMatch.MatchId)
            {
                _logger.LogInformation(
                    "Match {MatchId} was discarded (a false start or Ground War) - not ending it as a partial match",
                    _currentMatch.MatchId);
                return;
            }

            var now = _clock.UtcNow;
            endedEvent = new MatchEnded(
                _currentMatch.SessionId,
                _currentMatch.MatchId,
                MatchOutcome.Unknown,
                "Phase transition to lobby",
                now,
                Guid.NewGuid(),
                1,
                CorrelationId: _currentMatch.MatchId.Value);

            // An earlier EndedTime is preserved; only a missing one is filled with now.
            _currentMatch = _currentMatch with { State = MatchLifecycleState.Ending, EndedTime = _currentMatch.EndedTime ?? now };
            _debounceTimer?.Dispose();
            _timeoutTimer?.Dispose();
            _timeoutTimer = null;

            _logger.LogInformation("Match ended for phase transition: {MatchId}", _currentMatch.MatchId);

            gameName = _currentMatch.Game;
            Interlocked.Increment(ref _totalMatchesEnded);
        }

        if (endedEvent != null)
        {
            await _eventBus.PublishAsync(endedEvent, ct);

            _logger.LogInformation("Published MatchEnded event for {MatchId}", endedEvent.MatchId);

            // End-of-match intents use the early-exit window because this path ends a match
            // without a real result.
            if (stopRecording && gameName != null)
            {
                await EmitEndOfMatchIntentsAsync(
                    endedEvent.SessionId,
                    endedEvent.MatchId,
                    gameName,
                    EarlyExitFinalizationWindow,
                    ct);
            }
        }
    }
}
