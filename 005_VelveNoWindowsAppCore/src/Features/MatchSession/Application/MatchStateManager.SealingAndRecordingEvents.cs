/*
 * Handles the end of a match's life: it freezes the current match's facts into a sealed snapshot,
 * arms a pending ending-skill-rating capture for ranked matches, and clears match state when a
 * recording is finalized or discarded, when a policy aborts the match, or when the game switches.
 * In this file, every read or write of _currentMatch, _sealedSnapshot, _discardedMatchId and the
 * pending capture happens under _stateLock. Event publishing is awaited outside the lock, after
 * the decision has been recorded in a field. The discard paths publish DiscardRecording and then
 * MatchAbandoned, and each abandon increments _totalMatchesAbandoned. Timer callbacks bail out
 * once disposed and otherwise hand their async work to SafeVoid.Run.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using VelveNo.Core.Domain.Constants;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using MatchStateSnapshotRecord = VelveNo.WindowsApp.Core.Features.MatchSession.Application.MatchStateSnapshot;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

public sealed partial class MatchStateManager : IStartupParticipant, IAsyncDisposable, IMatchStateManager, IMatchStateProvider
{
    /// <summary>
    /// Returns null when there is no current match or the ids differ. The first successful call for
    /// a match builds the snapshot and increments the version. Later calls for the same match
    /// return that same object without bumping the version. Null mode and policy become "unknown"
    /// and null confidences become 0, so the snapshot carries no nulls for those four fields.
    /// </summary>
    public MatchStateSnapshotRecord? SealAndGetFacts(MatchId matchId, long qpcNow, long qpcFreq)
    {
        lock (_stateLock)
        {
            // If already sealed for the same match, return the existing seal (idempotent)
            if (_sealedSnapshot is not null && _sealedSnapshot.MatchId == matchId)
            {
                _logger.LogDebug(
                    "Returning existing sealed snapshot for match {MatchId} (version: {Version})",
                    matchId,
                    _sealedSnapshot.StateVersion);
                return _sealedSnapshot;
            }

            // Otherwise, try to seal from current state (only if it still matches)
            if (_currentMatch is null || _currentMatch.MatchId != matchId)
            {
                _logger.LogWarning(
                    "Cannot seal facts for match {MatchId} - no active match or mismatch (current: {CurrentMatchId})",
                    matchId,
                    _currentMatch?.MatchId);
                return null;
            }

            var now = _clock.UtcNow;
            // Each seal takes a new, higher version than any earlier state, so a consumer
            // comparing StateVersion can tell the sealed facts apart from earlier snapshots.
            var version = Interlocked.Increment(ref _stateVersion);

            // Create the sealed snapshot
            _sealedSnapshot = new MatchStateSnapshotRecord(
                SessionId: _currentMatch.SessionId,
                MatchId: _currentMatch.MatchId,
                Game: _currentMatch.Game,
                GameMode: _currentMatch.GameMode ?? "unknown",
                MapName: _currentMatch.MapName,
                ModeId: _currentMatch.ModeId,
                MapConfidence: _currentMatch.MapConfidence ?? 0f,
                ModeConfidence: _currentMatch.ModeConfidence ?? 0f,
                PolicyVersion: _currentMatch.PolicyVersion ?? "unknown",
                ExternalMatchId: _currentMatch.ExternalMatchId,
                StateVersion: version,
                CapturedAtUtc: now,
                CapturedAtQpc: qpcNow,
                QpcFrequency: qpcFreq,
                MatchResult: _currentMatch.MatchResult,
                TeamScore: _currentMatch.TeamScore,
                OpposingTeamScore: _currentMatch.OpposingTeamScore,
                LobbyType: _currentMatch.LobbyType,
                StartingSkillRating: _currentMatch.StartingSkillRating,
                EndingSkillRating: _currentMatch.EndingSkillRating,
                InputType: _currentMatch.InputType,
                ControllerName: _currentMatch.ControllerName,
                DurationMs: _currentMatch.DurationMs,
                State: _currentMatch.State,
                StartedTime: _currentMatch.StartedTime,
                EndedTime: _currentMatch.EndedTime,
                LastSemanticUpdate: _currentMatch.LastSemanticUpdate,
                DetectionCount: _currentMatch.DetectionCount,
                LastConfidence: _currentMatch.LastConfidence,
                ScoreTimeline: CurrentScoreTimeline(),
                ModeVariant: _currentMatch.ModeVariant,
                PrivateGameCode: _currentMatch.PrivateGameCode,
                EndedByHost: _currentMatch.EndedByHost,
                LobbyBots: _currentMatch.LobbyBots
                );

            _logger.LogInformation(
                "Sealed match facts for {MatchId}: Game={Game}, Map={Map}, Mode={Mode}, Result={Result}, Score={Score} (version: {Version})",
                matchId,
                _sealedSnapshot.Game,
                _sealedSnapshot.MapName ?? "null",
                _sealedSnapshot.GameMode,
                _sealedSnapshot.MatchResult ?? "null",
                SealedScoreText(_sealedSnapshot.TeamScore, _sealedSnapshot.OpposingTeamScore),
                version);

            // Arms the capture while _currentMatch still exists. OnRecordingFinalizedAsync skips
            // arming when a seal for the match already exists, so a sealed match is armed here and
            // nowhere else.
            ArmEndingSrCaptureIfRanked(_currentMatch, now);

            return _sealedSnapshot;
        }
    }

    // Score as sealed at recording-stop time. A missing score on both sides
    // means the result is still pending.
    internal static string SealedScoreText(int? teamScore, int? opposingScore) =>
        teamScore is not null || opposingScore is not null
            ? $"{teamScore?.ToString() ?? "?"}-{opposingScore?.ToString() ?? "?"} so far (stored at the recording stop)"
            : "pending (stored at the recording stop)";

    /// <summary>
    /// Arms the capture only when all four conditions hold: the game id starts with "cod-"
    /// (case-insensitive), the normalized lobby type is "ranked_play", no ending rating is known
    /// yet, and no capture is already pending for this match guid. The last check keeps a second
    /// call for the same match from restarting the arm time. Example: for a ranked match with
    /// EndingSkillRating null, the first call records the guid, the time now and the starting
    /// rating. A repeat call returns early.
    /// </summary>
    private void ArmEndingSrCaptureIfRanked(MatchState match, DateTimeOffset now)
    {
        // Ending SR only exists for ranked play — skip otherwise.
        if (!match.Game.StartsWith("cod-", StringComparison.OrdinalIgnoreCase) ||
            AnalysisLobbyTypes.Normalize(match.LobbyType) != "ranked_play" ||
            match.EndingSkillRating is not null ||
            _pendingEndingSRCapture?.MatchGuid == match.MatchId.Value)
        {
            return;
        }

        _pendingEndingSRCapture = new PendingEndingSRCapture(
            match.MatchId.Value,
            now,
            match.StartingSkillRating);
        // The streak counter starts from zero for each newly armed capture, so counts left from an
        // earlier match cannot carry over.
        _endingSrStreak = 0;

        _logger.LogDebug(
            "Awaiting ending SR capture for previous match {MatchGuid} (StartingSR: {StartingSR})",
            match.MatchId.Value,
            match.StartingSkillRating);
    }

    /// <summary>
    /// A timer callback that does nothing after disposal. Otherwise it passes the async debounce
    /// handler to SafeVoid.Run along with the logger and a label.
    /// </summary>
    private void OnDebounceElapsed(object? state)
    {
        if (_disposed)
        {
            return;
        }

        SafeVoid.Run(
            async () => await OnDebounceTimerElapsed(state).ConfigureAwait(false),
            _logger,
            "OnDebounceElapsed");
    }

    /// <summary>
    /// Same shape as OnDebounceElapsed, but for the maximum-duration timer.
    /// </summary>
    private void OnMatchTimeout(object? state)
    {
        if (_disposed)
        {
            return;
        }

        SafeVoid.Run(
            async () => await OnMatchTimeoutCoreAsync(state).ConfigureAwait(false),
            _logger,
            "OnMatchTimeout");
    }

    /// <summary>
    /// The timer state is the MatchState the timer was armed for. The abandon decision is made
    /// under the lock, and the awaited end call runs after the lock is released. Exceptions are
    /// logged and swallowed because this runs from a timer callback.
    /// </summary>
    private async Task OnMatchTimeoutCoreAsync(object? state)
    {
        try
        {
            var match = (MatchState?)state;
            if (match is null)
            {
                return;
            }

            var shouldAbandon = false;

            lock (_stateLock)
            {
                // A timer left over from an earlier match, or one whose match has already moved
                // past Started, does nothing.
                if (_currentMatch?.MatchId == match.MatchId && _currentMatch?.State == MatchLifecycleState.Started)
                {
                    shouldAbandon = true;
                    _logger.LogWarning("Match {MatchId} timed out after {Duration} - abandoning", match.MatchId, _options.MaxMatchDuration);
                }
            }

            // The timeout ends the match through the normal end path with a Timeout outcome rather
            // than through an abandon event.
            if (shouldAbandon)
            {
                // Use MatchEnded with Timeout outcome instead of MatchAbandoned
                await OnMatchEndedAsync(
                    MatchOutcome.Timeout,
                    "max_duration_exceeded",
                    CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in OnMatchTimeout");
        }
    }

    /// <summary>
    /// Callers hold _stateLock. This disposes any pending debounce timer and restarts the detection
    /// sequence at zero for the next match.
    /// </summary>
    private void ResetDebounceState()
    {
        _debounceTimer?.Dispose();
        _debounceTimer = null;
        _detectionSequence = 0;
    }

    /// <summary>
    /// Normalizes a raw match result string to "victory", "defeat" or "draw"; anything else yields null.
    /// </summary>
    private static string? NormalizeMatchResult(string raw)
    {
        // Matching ignores surrounding spaces and letter case. Example: " Won " becomes "won",
        // which maps to "victory". "Lose" is not in any list and yields null.
        var normalized = raw.Trim().ToLowerInvariant();
        return normalized switch
        {
            "victory" or "win" or "won" => "victory",
            "defeat" or "loss" or "lost" => "defeat",
            "tie" or "draw" or "tied" => "draw",
            _ => null
        };
    }

    /// <summary>
    /// The event's timestamp ticks stand in for a QPC reading, and TicksPerSecond (10,000,000) is
    /// the frequency, so CapturedAtQpc / QpcFrequency still gives seconds. Example: 25,000,000
    /// ticks / 10,000,000 = 2.5 s. A null result is only logged; the handler always completes.
    /// </summary>
    private Task OnSealMatchFactsAsync(SealMatchFacts e, CancellationToken ct)
    {
        _logger.LogDebug("Received SealMatchFacts intent for match {MatchId}", e.MatchId);

        // Convert timestamp to QPC equivalent for consistency
        var qpcNow = e.Timestamp.Ticks;
        var qpcFreq = TimeSpan.TicksPerSecond;

        // Seal the current match state
        var snapshot = SealAndGetFacts(e.MatchId, qpcNow, qpcFreq);

        if (snapshot is null)
        {
            _logger.LogWarning("Failed to seal match facts for {MatchId} - no active match", e.MatchId);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears state only when the finalized recording belongs to the current match; any other id is
    /// logged and ignored. When this match was never sealed, the ending-rating capture is armed
    /// here, before _currentMatch is set to null, because arming reads the match's game, lobby type
    /// and ratings.
    /// </summary>
    private Task OnRecordingFinalizedAsync(RecordingFinalized e, CancellationToken ct)
    {
        lock (_stateLock)
        {
            if (_currentMatch?.MatchId == e.MatchId)
            {
                _logger.LogInformation("Recording finalized for match {MatchId}, clearing match state (was: {Game} {Mode} on {Map})", e.MatchId, _currentMatch.Game, _currentMatch.GameMode, _currentMatch.MapName ?? "unknown");
                if (_sealedSnapshot?.MatchId != e.MatchId)
                {
                    // Not sealed for this match — arm the ending SR capture now.
                    ArmEndingSrCaptureIfRanked(_currentMatch, _clock.UtcNow);
                }

                // The match, its seal and the debounce state are cleared together, so the next
                // match starts with no sealed snapshot.
                _currentMatch = null;
                _sealedSnapshot = null;
                ResetDebounceState();
            }
            else
            {
                _logger.LogDebug("RecordingFinalized for {MatchId} but current match is {CurrentMatchId}", e.MatchId, _currentMatch?.MatchId);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// A stop with a final path returns at once and leaves the state for RecordingFinalized to
    /// clear. A discarded stop clears the state without arming any ending-rating capture.
    /// </summary>
    private Task OnRecordingStoppedAsync(RecordingStoppedEvent e, CancellationToken ct)
    {
        // Only a discarded recording (no final path) clears the match state here.
        if (!string.IsNullOrWhiteSpace(e.FinalPath))
        {
            return Task.CompletedTask;
        }

        lock (_stateLock)
        {
            if (_currentMatch?.MatchId == e.MatchId)
            {
                _logger.LogInformation(
                    "Recording discarded for match {MatchId}, clearing match state (was: {Game} {Mode} on {Map})",
                    e.MatchId,
                    _currentMatch.Game,
                    _currentMatch.GameMode,
                    _currentMatch.MapName ?? "unknown");
                _currentMatch = null;
                _sealedSnapshot = null;
                ResetDebounceState();
            }
            else
            {
                _logger.LogDebug("RecordingStoppedEvent (discarded) for {MatchId} but current match is {CurrentMatchId}", e.MatchId, _currentMatch?.MatchId);
            }
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Acts only on an automatically started recording that is running for a Started match: not
    /// user-started, not stopped, not sealed, not already past its lifecycle intents, and not
    /// already discarded. The catalog decides from map, mode and game whether this is Ground War. A
    /// null marker leaves the match alone.
    /// </summary>
    private async Task DiscardIfGroundWarAsync(CancellationToken ct)
    {
        MatchState match;
        string reason, marker;

        lock (_stateLock)
        {
            var m = _currentMatch;
            if (m is null ||
                m.State != MatchLifecycleState.Started ||
                !m.RecordingStarted ||
                m.UserStarted ||
                m.RecordingStopped ||
                _sealedSnapshot is not null ||
                m.MatchId == _lifecycleIntentsEmittedFor ||
                m.MatchId == _discardedMatchId)
            {
                return;
            }

            // ModeId wins when present. Otherwise GameMode is used unless it is "unknown" in any
            // case. Example: ModeId null and GameMode "Unknown" pass a null mode to the catalog.
            var mode = m.ModeId ?? (string.Equals(m.GameMode, "unknown", StringComparison.OrdinalIgnoreCase)
                ? null
                : m.GameMode);
            var detected = _catalogProvider.GetGroundWarMarker(m.MapName, mode, m.Game);
            if (detected is null)
            {
                return;
            }

            // Set before the lock is released, so a second concurrent call fails the
            // _discardedMatchId guard and the two events are published once.
            _discardedMatchId = m.MatchId;
            match = m;
            marker = detected;
        }

        reason = $"Ground War ({marker}) is never recorded";

        _logger.LogWarning("Discarding match {MatchId} - {Reason}", match.MatchId, reason);

        var now = _clock.UtcNow;
        await _eventBus.PublishAsync(
            new DiscardRecording(
                match.SessionId,
                match.MatchId,
                reason,
                now,
                Guid.NewGuid(),
                Correlation: match.MatchId.Value,
                null,
                true),
            ct).ConfigureAwait(false);

        // The abandon duration is the time since StartedTime. It is zero when no start time was
        // recorded, because now is used as the start. The marker goes into the metadata under
        // "excluded_by".
        await _eventBus.PublishAsync(
            new MatchAbandoned(
                match.SessionId,
                match.MatchId,
                MatchAbandonReason.ExcludedMode,
                now - (match.StartedTime ?? now),
                false,
                now,
                Guid.NewGuid(),
                1,
                match.MatchId.Value,
                default,
                new Dictionary<string, string> { ["excluded_by"] = marker }),
            ct).ConfigureAwait(false);

        Interlocked.Increment(ref _totalMatchesAbandoned);
    }

    /// <summary>
    /// The checks run in order: a Started match must exist, its end must not be sealed or its
    /// lifecycle intents emitted, the abort's session id must parse and equal the match's session,
    /// and the match must not already be discarded. Any failed check logs at debug level and
    /// returns without publishing.
    /// </summary>
    private async Task OnMatchAbortDetectedAsync(MatchAbortDetected e, CancellationToken ct)
    {
        if (_disposed)
        {
            return;
        }

        MatchState match;
        TimeSpan? activeFor;

        lock (_stateLock)
        {
            match = _currentMatch!;
            if (match is null || match.State != MatchLifecycleState.Started)
            {
                _logger.LogDebug(
                    "Policy abort ({Event} in {State}) with no started match - nothing to discard",
                    e.TriggeringEvent,
                    e.FromState);
                return;
            }

            if (_lifecycleIntentsEmittedFor == match.MatchId || _sealedSnapshot is not null)
            {
                // Late abort for a match whose end has already been sealed:
                // by definition it is no longer this match's outcome
                _logger.LogDebug(
                    "Policy abort for match {MatchId} after its end was already sealed - ignored",
                    match.MatchId);
                return;
            }

            if (!Guid.TryParse(e.SessionId, out var abortSessionId) || abortSessionId != match.SessionId.Value)
            {
                _logger.LogDebug(
                    "Policy abort for session {AbortSession} but match {MatchId} belongs to {MatchSession} - ignored",
                    e.SessionId,
                    match.MatchId,
                    match.SessionId);
                return;
            }

            if (_discardedMatchId == match.MatchId)
            {
                _logger.LogDebug(
                    "Policy abort for match {MatchId} after it was already discarded - ignored",
                    match.MatchId);
                return;
            }

            // Active time runs from ActiveSince to the abort's own timestamp. It is null when the
            // match never became active.
            activeFor = match.ActiveSince is { } activeSince
                ? e.Timestamp - activeSince
                : (TimeSpan?)null;

            // A user-started match is always kept. Otherwise the match is kept only when the abort
            // is not a discard, the active time is known, and it is not below any minimum.
            // Example: 95 s active with a 60 s minimum is kept as a partial match. 20 s active
            // with a 60 s minimum, or never active, is discarded as a false start.
            if ((!e.Discard && activeFor is { } accountedActive && !(e.MinMatchDuration is { } minimum && accountedActive < minimum)) ||
                match.UserStarted)
            {
                _logger.LogInformation(
                    "Policy aborted match {MatchId} ({Event} in {State}) after {ActiveFor:0.0}s active (minimum {Min}) - {Decision}",
                    match.MatchId,
                    e.TriggeringEvent,
                    e.FromState,
                    activeFor?.TotalSeconds ?? 0,
                    e.MinMatchDuration is { } limit ? $"{limit.TotalSeconds:0.#}s" : "none",
                    match.UserStarted ? "the user started its recording, keeping it" : "keeping it as a partial match");
                return;
            }

            // Recording the discard under the lock makes later aborts, and the Ground War check,
            // skip this match.
            _discardedMatchId = match.MatchId;
        }

        // In the false-start branch with a known active time, the keep check was failed only
        // because the active time was below a minimum, so MinMatchDuration is known to have a
        // value there.
        string reason = !e.Discard
            ? (activeFor is { } at
                ? $"false start: {e.TriggeringEvent} in {e.FromState} after {at.TotalSeconds:0.0}s active (minimum {e.MinMatchDuration!.Value.TotalSeconds:0.#}s)"
                : $"false start: {e.TriggeringEvent} in {e.FromState} before the match was ever active")
            : $"discarded by the policy: {e.TriggeringEvent} in {e.FromState} after {activeFor?.TotalSeconds ?? 0:0.0}s active";

        _logger.LogWarning("Discarding match {MatchId} - {Reason}", match.MatchId, reason);

        var now = _clock.UtcNow;
        await _eventBus.PublishAsync(
            new DiscardRecording(
                match.SessionId,
                match.MatchId,
                reason,
                now,
                Guid.NewGuid(),
                Correlation: match.MatchId.Value,
                null,
                false),
            ct).ConfigureAwait(false);

        // The abandon reason follows e.Discard, and the causation is the abort event's id. Active
        // seconds are formatted with one decimal in the invariant culture, or written as "never"
        // when the match never became active.
        await _eventBus.PublishAsync(
            new MatchAbandoned(
                match.SessionId,
                match.MatchId,
                e.Discard
                    ? MatchAbandonReason.PolicyAbortDiscarded
                    : MatchAbandonReason.PolicyAbortNoOutcome,
                now - (match.StartedTime ?? now),
                false,
                now,
                Guid.NewGuid(),
                1,
                match.MatchId.Value,
                e.EventId,
                new Dictionary<string, string>
                {
                    ["triggering_event"] = e.TriggeringEvent,
                    ["from_state"] = e.FromState,
                    ["active_seconds"] = activeFor?.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)
                        ?? "never"
                }),
            ct).ConfigureAwait(false);

        Interlocked.Increment(ref _totalMatchesAbandoned);
    }

    /// <summary>
    /// Pending match data is cleared on every switch, whether or not the active match is aborted.
    /// The match is copied under one lock, the abandon event is published with no lock held, and a
    /// second lock then clears the state.
    /// </summary>
    private async Task OnGameSwitchRequestedAsync(GameSwitchRequested e, CancellationToken ct)
    {
        _logger.LogInformation("Game switch requested: {FromGame} -> {ToGame} (triggering event: {TriggeringEvent})", e.FromGameId, e.ToGameId, e.TriggeringEvent);

        // Clear pending match data from the old game since it's no longer relevant
        lock (_stateLock)
        {
            if (_pendingMatchData.Count > 0)
            {
                _logger.LogDebug("Clearing {Count} pending match data entries due to game switch", _pendingMatchData.Count);
                _pendingMatchData.Clear();
            }
        }

        if (!e.AbortActiveMatch)
        {
            _logger.LogDebug("Game switch does not require aborting active match");
            return;
        }

        // Get current match info for abort processing
        MatchState? currentMatch;
        lock (_stateLock)
        {
            currentMatch = _currentMatch;
        }

        if (currentMatch is null || currentMatch.State != MatchLifecycleState.Started)
        {
            _logger.LogDebug("No active match to abort for game switch");
            return;
        }

        _logger.LogWarning(
            "Aborting active match {MatchId} due to game switch from {FromGame} to {ToGame}",
            currentMatch.MatchId,
            e.FromGameId,
            e.ToGameId);

        // Mark as a game switched case
        var abortReason = MatchAbandonReason.GameSwitched;
        var timestamp = _clock.UtcNow;

        // Elapsed time is measured from the match's StartedTime to the switch time taken from the
        // clock.
        var elapsed = timestamp - currentMatch.StartedTime!.Value;

        // Emit MatchAbandoned intent - the match is being aborted, not ending normally
        var abandonedEvent = new MatchAbandoned(
            currentMatch.SessionId,
            currentMatch.MatchId,
            abortReason,
            elapsed,
            false,
            timestamp,
            Guid.NewGuid(),
            1,
            currentMatch.MatchId.Value,
            e.EventId,  // Causation: the game switch event that triggered this abort
            new Dictionary<string, string>
            {
                ["switch_from_game"] = e.FromGameId,
                ["switch_to_game"] = e.ToGameId,
                ["triggering_event"] = e.TriggeringEvent
            });

        await _eventBus.PublishAsync(abandonedEvent, ct).ConfigureAwait(false);

        // Clear current match state
        lock (_stateLock)
        {
            _currentMatch = null;
            _sealedSnapshot = null;

            // Reset detection state
            ResetDebounceState();
        }

        // Incremented only after the abandon event has been published and the state has been
        // cleared.
        Interlocked.Increment(ref _totalMatchesAbandoned);

        _logger.LogInformation(
            "Match {MatchId} abandoned for game switch, elapsed: {Elapsed}",
            currentMatch.MatchId,
            elapsed);
    }
}
