/*
 * Listens on an event bus for match start and end, phase changes, finalization windows, stop
 * requests and discard requests, and turns them into start, stop and discard calls on the match
 * session orchestrator. A lock-guarded _recordingStarted flag is set the moment a start is
 * decided, so MatchStarted and the MatchStarting and InMatch phase changes can all trigger a start
 * without starting twice. Stop paths clear the flag. Each RecordingStartedEvent raises a
 * generation counter, which lets a delayed finalization stop or a late RecordingStoppedEvent tell
 * whether it concerns the recording still running. Entering MatchEnding arms a 90-second hard
 * timeout, which a RecordingStoppedEvent for the current recording cancels, and disposing
 * unsubscribes every handler and cancels the pending timers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using VelveNo.Core.Domain.Constants;
using VelveNo.Core.Features.Coaching.Compute;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application
{
    /// <summary>
    /// Drives recording from match lifecycle events: starts recording when a match starts,
    /// keeps it running through the post-match finalization window and stops it afterwards,
    /// with a hard timeout as safety valve while in the MatchEnding phase.
    /// </summary>
    public sealed class MatchLifecyclePolicy : IAsyncDisposable
    {
        /// <summary>
        /// Delay between entering MatchEnding and ExecuteHardTimeoutAsync deciding whether to force
        /// a stop. The warning logged there spells out 90 seconds on its own, so the two must
        /// change together.
        /// </summary>
        private static readonly TimeSpan HardTimeout = TimeSpan.FromSeconds(90);

        private readonly IEventBus _eventBus;
        private readonly IMatchSessionOrchestrator _orchestrator;
        private readonly IHardwareEncoderGate _hardwareEncoderGate;
        private readonly IAutoRecordGate _autoRecordGate;
        private readonly IGameSessionQuery _gameSessionQuery;
        private readonly IMatchStateProvider _matchStateProvider;
        private readonly ILogger<MatchLifecyclePolicy> _logger;
        private readonly IClock _clock;

        /// <summary>
        /// Subscription handles returned by the bus; DisposeAsync disposes all eight of them to
        /// unsubscribe this instance.
        /// </summary>
        private readonly IDisposable _matchStartedSub;
        private readonly IDisposable _matchEndedSub;
        private readonly IDisposable _phaseChangedSub;
        private readonly IDisposable _openWindowSub;
        private readonly IDisposable _stopRecordingSub;
        private readonly IDisposable _recordingStoppedSub;
        private readonly IDisposable _recordingStartedSub;
        private readonly IDisposable _discardRecordingSub;

        /// <summary>
        /// True from the moment a start is decided, or refused by a gate, until a stop path clears
        /// it. While true, further start triggers are logged and ignored, which is what keeps one
        /// match from producing two starts or two skip events.
        /// </summary>
        private bool _recordingStarted;
        /// <summary>
        /// Set by a DiscardRecording that declines the rest of the match. It refuses every start
        /// attempt until a phase change reaches MatchEnding or InLobby.
        /// </summary>
        private bool _declinedUntilLobby;
        /// <summary>
        /// One-shot timer created when a finalization window opens. It is replaced by the next
        /// window and disposed by a discard, by the stop on the lobby transition and by
        /// DisposeAsync.
        /// </summary>
        private Timer? _finalizationTimer;
        /// <summary>
        /// Absolute end of the open finalization window. While the clock is before it, the
        /// MatchEnding to InLobby transition leaves the stop to the timer. The timer callback
        /// clears it when it fires.
        /// </summary>
        private DateTimeOffset? _finalizationWindowEnd;
        /// <summary>
        /// Cancelled to suppress a pending finalization stop. Both the timer callback and its
        /// background task check the token captured when the window opened, not this field, so a
        /// replaced source still reaches them.
        /// </summary>
        private CancellationTokenSource? _finalizationCts;
        /// <summary>
        /// Match id from the latest MatchStarted. It is captured when the hard timeout is armed, so
        /// a timeout left over from an earlier match can be recognised as stale.
        /// </summary>
        private MatchId? _currentMatchId;
        /// <summary>
        /// Raised by one on every RecordingStartedEvent. It starts at 0, so a window opened before
        /// any recording started captures generation 0.
        /// </summary>
        private long _recordingGeneration;
        private CancellationTokenSource? _hardTimeoutCts;
        private readonly object _recordingLock = new object();
        /// <summary>
        /// Maps each recording id to the generation in which it started. The entry is removed when
        /// that recording's RecordingStoppedEvent arrives, which tells the handler whether the
        /// stopped recording is still the newest one.
        /// </summary>
        private readonly Dictionary<RecordingId, long> _startedGenerations = new Dictionary<RecordingId, long>();
        /// <summary>
        /// Generation that the finalization timer has claimed to stop, or -1 for none. Real
        /// generations start at 0 and only rise, so -1 never matches. The lobby transition compares
        /// it with the current generation to skip a second stop. The timer task puts -1 back if its
        /// stop throws, so the lobby path can try again.
        /// </summary>
        private long _windowStoppedGeneration = -1L;

        public MatchLifecyclePolicy(
            IEventBus eventBus,
            IMatchSessionOrchestrator orchestrator,
            IHardwareEncoderGate hardwareEncoderGate,
            IAutoRecordGate autoRecordGate,
            IGameSessionQuery gameSessionQuery,
            IMatchStateProvider matchStateProvider,
            ILogger<MatchLifecyclePolicy> logger,
            IClock clock)
        {
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
            _orchestrator = orchestrator;
            _hardwareEncoderGate = hardwareEncoderGate ?? throw new ArgumentNullException(nameof(hardwareEncoderGate));
            _autoRecordGate = autoRecordGate ?? throw new ArgumentNullException(nameof(autoRecordGate));
            _gameSessionQuery = gameSessionQuery ?? throw new ArgumentNullException(nameof(gameSessionQuery));
            _matchStateProvider = matchStateProvider ?? throw new ArgumentNullException(nameof(matchStateProvider));
            _logger = logger;
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));

            // Every dependency is assigned before the first Subscribe call, so a handler invoked
            // right after subscribing sees fully initialised fields.
            _matchStartedSub = eventBus.Subscribe<MatchStarted>(OnMatchStartedAsync);
            _matchEndedSub = eventBus.Subscribe<MatchEnded>(OnMatchEndedAsync);
            _phaseChangedSub = eventBus.Subscribe<MatchPhaseChangedEvent>(OnPhaseChangedAsync);
            _openWindowSub = eventBus.Subscribe<OpenFinalizationWindow>(OnOpenFinalizationWindowAsync);
            _stopRecordingSub = eventBus.Subscribe<StopRecording>(OnStopRecordingAsync);
            _recordingStoppedSub = eventBus.Subscribe<RecordingStoppedEvent>(OnRecordingStoppedEventAsync);
            _recordingStartedSub = eventBus.Subscribe<RecordingStartedEvent>(OnRecordingStartedEventAsync);
            _discardRecordingSub = eventBus.Subscribe<DiscardRecording>(OnDiscardRecordingAsync);

            _logger.LogInformation("🎮 MatchLifecyclePolicy initialized and subscribed to lifecycle events");
        }

        private async Task OnPhaseChangedAsync(MatchPhaseChangedEvent e, CancellationToken ct)
        {
            // Phase changes are handled in a fixed order. First the decline flag is cleared. Then
            // starting phases try to start. Then MatchEnding to InLobby stops the recording,
            // unless the window or an earlier window stop covers it. Then entering MatchEnding
            // arms the hard timeout. Last, any other arrival in InLobby only clears the flag.
            _logger.LogInformation("📊 MatchLifecyclePolicy received phase change: {OldPhase} -> {NewPhase} for session {SessionId}",
                e.OldPhase, e.NewPhase, e.SessionId);

            // Once the discarded match is over, the next match records again
            if (e.NewPhase is GamePhase.MatchEnding or GamePhase.InLobby)
            {
                lock (_recordingLock)
                {
                    if (_declinedUntilLobby)
                    {
                        _declinedUntilLobby = false;
                        _logger.LogInformation("The discarded match is over ({NewPhase}) - the next match records as usual", e.NewPhase);
                    }
                }
            }

            // MatchStarting, InMatch and the MatchStarted event all lead to
            // TryStartRecordingAsync. Whichever comes first starts the recording, and the later
            // ones stop at the _recordingStarted check.
            if (e.NewPhase == GamePhase.MatchStarting || e.NewPhase == GamePhase.InMatch)
            {
                await TryStartRecordingAsync(e.SessionId, e.EventId, ct, $"Phase transition to {e.NewPhase}");
                return;
            }

            if (e.OldPhase == GamePhase.MatchEnding && e.NewPhase == GamePhase.InLobby)
            {
                // Example: a 20-second window opened at t=0 and the lobby arrives at t=5. That
                // leaves 15.0 s, so this returns and the timer stops the recording at t=20.
                if (_finalizationWindowEnd.HasValue && _clock.UtcNow < _finalizationWindowEnd.Value)
                {
                    var remaining = (_finalizationWindowEnd.Value - _clock.UtcNow).TotalSeconds;
                    _logger.LogInformation("⏸️ Phase transitioned to InLobby but finalization window still active ({Remaining:F1}s remaining), will let timer handle recording stop",
                        remaining);
                    return;
                }

                lock (_recordingLock)
                {
                    // Equal generations mean the timer already claimed the recording that is
                    // running now, so stopping it again would be redundant. If a newer recording
                    // started after the window's stop, the generations differ and this path goes
                    // on to stop the newer one.
                    if (_windowStoppedGeneration == _recordingGeneration)
                    {
                        _logger.LogDebug("Phase transitioned to InLobby after the finalization window already stopped recording generation {Generation} - skipping the redundant stop",
                            _recordingGeneration);
                        return;
                    }
                }

                _logger.LogInformation("🏁 Match ending buffer complete, stopping recording");
                // Cancelling the token and dropping the timer keeps a finalization stop that is
                // scheduled or already in flight from acting after this explicit stop.
                _finalizationCts?.Cancel();
                _finalizationTimer?.Dispose();
                _finalizationTimer = null;
                _finalizationWindowEnd = null;

                try
                {
                    // The flag is cleared whether the stop succeeds or throws, so a failed stop
                    // does not block the next match from starting.
                    await _orchestrator.StopAsync(ct);
                    lock (_recordingLock)
                    {
                        _recordingStarted = false;
                        _logger.LogDebug("Recording state reset after match ending buffer");
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to stop recording after match ending buffer");
                    lock (_recordingLock)
                    {
                        _recordingStarted = false;
                    }
                }
                return;
            }

            if (e.NewPhase == GamePhase.MatchEnding)
            {
                _logger.LogInformation("🎬 Entering MatchEnding phase - recording continues for 15-second post-match buffer");
                MatchId? armedMatchId;
                lock (_recordingLock)
                {
                    // The match id is read under the lock because a concurrent MatchStarted can
                    // replace it.
                    armedMatchId = _currentMatchId;
                }
                ArmHardTimeout(armedMatchId);
            }
            else if (e.NewPhase == GamePhase.InLobby && e.OldPhase != GamePhase.MatchEnding)
            {
                // InLobby was reached without passing through MatchEnding. No stop is requested
                // here; only the flag is cleared so the next match can start.
                lock (_recordingLock)
                {
                    if (_recordingStarted)
                    {
                        _logger.LogInformation("📊 Phase returned to lobby (non-standard), resetting recording state");
                        _recordingStarted = false;
                    }
                }
            }
        }

        private async Task OnMatchStartedAsync(MatchStarted e, CancellationToken ct)
        {
            _logger.LogInformation("🎯🎬 MatchLifecyclePolicy received MatchStarted event! Mode={GameMode}, Map={MapName}, MatchId={MatchId}, triggering recording orchestration",
                e.GameMode, e.MapName, e.MatchId);

            lock (_recordingLock)
            {
                // The id is stored before the start attempt, so a hard timeout armed later in this
                // match compares against this match.
                _currentMatchId = e.MatchId;
            }

            await TryStartRecordingAsync(e.SessionId, e.EventId, ct, $"MatchStarted event for {e.MatchId}");
        }

        /// <summary>
        /// Arms the safety valve that stops the recording if the phase never leaves MatchEnding.
        /// </summary>
        private void ArmHardTimeout(MatchId? armedMatchId)
        {
            CancellationToken token;
            // Re-arming cancels and replaces the previous source. Only the latest MatchEnding
            // entry can fire, and the replaced delay ends with OperationCanceledException, which
            // is logged at debug level.
            lock (_recordingLock)
            {
                _hardTimeoutCts?.Cancel();
                _hardTimeoutCts?.Dispose();
                var cts = new CancellationTokenSource();
                _hardTimeoutCts = cts;
                token = cts.Token;
            }

            // The delay runs as a detached pool task so the phase handler returns at once.
            // Cancellation reaches it only through the token taken under the lock, and every
            // exception is caught inside the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(HardTimeout, token);
                    await ExecuteHardTimeoutAsync(armedMatchId);
                }
                catch (OperationCanceledException)
                {
                    _logger.LogDebug("Safety valve timeout cancelled - recording stopped normally");
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to execute safety valve timeout");
                }
            }, CancellationToken.None);
        }

        /// <summary>
        /// Reports whether a hard timeout source is held. Firing does not clear it; only a
        /// RecordingStoppedEvent for the current recording, a re-arm that replaces it, or
        /// DisposeAsync does.
        /// </summary>
        internal bool HasArmedHardTimeout => _hardTimeoutCts != null;

        internal async Task ExecuteHardTimeoutAsync(MatchId? armedMatchId)
        {
            // The check-and-clear runs under the lock. The stop itself runs outside the lock with
            // CancellationToken.None, so it is not abandoned when no caller token exists.
            if (!ShouldForceStopOnHardTimeout(armedMatchId))
            {
                return;
            }

            _logger.LogWarning("⏱️ Hard timeout: Stopping recording after 90s in MatchEnding phase (phase transition may have failed) for match {MatchId}",
                armedMatchId);
            await _orchestrator.StopAsync(CancellationToken.None);
        }

        internal bool ShouldForceStopOnHardTimeout(MatchId? armedMatchId)
        {
            // Returns false when nothing is recording, or when the timeout was armed for a match
            // other than the current one. A null armedMatchId skips the match check. Returning
            // true also clears the flag, so a concurrent stop path or a second fire sees no
            // recording. Example: armed during match A, then MatchStarted for B makes the current
            // id B, so A's fire is stale and returns false.
            lock (_recordingLock)
            {
                if (!_recordingStarted)
                {
                    _logger.LogDebug("Hard timeout fired but recording already stopped, skipping");
                    return false;
                }

                if (armedMatchId.HasValue && _currentMatchId != armedMatchId)
                {
                    _logger.LogWarning("⏭️ Hard timeout fired for stale match {ArmedMatchId} but current match is {CurrentMatchId} - ignoring (stale fire, no-op)",
                        armedMatchId, _currentMatchId);
                    return false;
                }

                _recordingStarted = false;
                return true;
            }
        }

        private bool IsLobbyAutoRecordAllowed(out string? reason, out string? gameName, out string? lobbyType, out bool cdlPrivate)
        {
            reason = null;
            // All four values are read on every call, even when recording is allowed. The out
            // values are always filled so the caller can build a skip event, and reason stays null
            // only when the gate allows recording.
            gameName = _gameSessionQuery.GetCurrent()?.GameName;
            lobbyType = _matchStateProvider.GetDetectedLobbyType();
            var modeVariant = _matchStateProvider.GetDetectedModeVariant();
            var lobbyBots = _matchStateProvider.GetDetectedLobbyBots();
            cdlPrivate = PrivateMatchClasses.IsCdlPrivateLobby(lobbyType, modeVariant, lobbyBots);

            if (_autoRecordGate.IsLobbyAutoRecordEnabled(gameName, lobbyType, modeVariant, lobbyBots))
            {
                return true;
            }

            // cdlPrivate only selects which explanation is written. The gate's decision above
            // already takes the same lobby type, mode variant and bot values into account.
            reason = cdlPrivate
                ? "auto-record is off for CDL private matches on " + gameName
                : "auto-record is off for " + lobbyType + " lobbies on " + gameName;
            return false;
        }

        private async Task TryStartRecordingAsync(GameSessionId sessionId, Guid causationId, CancellationToken ct, string trigger)
        {
            // The decision is made under the lock and acted on after it is released, since C#
            // forbids await inside a lock. The checks run in a fixed order: decline flag, already
            // started, hardware encoder gate, auto-record gate, and only then a start.
            bool shouldStart = false;
            MatchRecordingSkipped? skipped = null;

            lock (_recordingLock)
            {
                // This returns without setting _recordingStarted, so once the phase change clears
                // the decline flag the next trigger can still start a recording.
                if (_declinedUntilLobby)
                {
                    _logger.LogInformation("⛔ Recording not attempted (trigger: {Trigger}) - the match in progress was discarded as Ground War, which is never recorded",
                        trigger);
                    return;
                }

                if (_recordingStarted)
                {
                    _logger.LogDebug("⏭️ Recording already started, skipping duplicate start (trigger: {Trigger})", trigger);
                }
                else if (!_hardwareEncoderGate.CanStartNewSession(_clock.UtcNow, out var encoderReason))
                {
                    // The flag is set even though nothing starts. Otherwise the next trigger of
                    // this same match, such as InMatch after MatchStarted, would check the gate
                    // again and log again.
                    _recordingStarted = true;
                    _logger.LogWarning("⛔ Recording not attempted (trigger: {Trigger}) - {Reason}", trigger, encoderReason);
                }
                else if (!IsLobbyAutoRecordAllowed(out var reason, out var gameName, out var lobbyType, out var cdlPrivate))
                {
                    // Setting the flag here also limits the MatchRecordingSkipped event to one per
                    // match instead of one per trigger.
                    _recordingStarted = true;
                    _logger.LogInformation("⛔ Recording not attempted (trigger: {Trigger}) - {Reason}", trigger, reason);

                    // The game id is canonicalised only when a name exists. The lobby type is
                    // normalised, falling back to the raw value and then to an empty string, so
                    // the event never carries a null lobby type.
                    var gameId = string.IsNullOrWhiteSpace(gameName) ? null : GameIdCanonicalizer.Canonicalize(gameName);
                    var normalizedLobbyType = AnalysisLobbyTypes.Normalize(lobbyType) ?? lobbyType ?? string.Empty;
                    var skipReason = cdlPrivate ? "auto_record_off_cdl" : "auto_record_off";
                    skipped = new MatchRecordingSkipped(
                        sessionId,
                        gameId,
                        normalizedLobbyType,
                        skipReason,
                        _clock.UtcNow,
                        Guid.NewGuid(),
                        null,
                        causationId);
                }
                else
                {
                    _recordingStarted = true;
                    shouldStart = true;
                    _logger.LogInformation("🎬 Recording will be started (trigger: {Trigger})", trigger);
                }
            }

            if (shouldStart)
            {
                // The start runs on a pool task so the bus handler returns without waiting for the
                // orchestrator. The caller's token still reaches StartAsync. A failed or cancelled
                // start clears the flag, so a later trigger can try again.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _orchestrator.StartAsync(ct);
                        _logger.LogInformation("✅ Recording started successfully (trigger: {Trigger})", trigger);
                    }
                    catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                    {
                        // This branch covers a cancellation that did not come from ct and logs it
                        // at information level. A cancellation caused by ct fails the filter and
                        // lands in the general handler below, which also clears the flag.
                        _logger.LogInformation("Recording start cancelled before the game sent a frame (trigger: {Trigger})", trigger);
                        lock (_recordingLock)
                        {
                            _recordingStarted = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "❌ Failed to start recording (trigger: {Trigger})", trigger);
                        lock (_recordingLock)
                        {
                            _recordingStarted = false;
                        }
                    }
                }, CancellationToken.None);

                _logger.LogInformation("✅ Recording start initiated in background (trigger: {Trigger})", trigger);
            }

            if (skipped is not null)
            {
                try
                {
                    // A publish failure is only logged. The flag stays set, so no further start
                    // attempt is made for this match.
                    await _eventBus.PublishAsync(skipped, ct);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Could not publish MatchRecordingSkipped (trigger: {Trigger})", trigger);
                }
            }
        }

        private Task OnMatchEndedAsync(MatchEnded e, CancellationToken ct)
        {
            // This handler only logs. The stop comes from the lobby transition, the finalization
            // window, StopRecording, a discard or the hard timeout.
            _logger.LogInformation("🏆 Match ended (outcome: {Outcome}), continuing recording for 15-second post-match buffer", e.Outcome);
            return Task.CompletedTask;
        }

        private Task OnOpenFinalizationWindowAsync(OpenFinalizationWindow e, CancellationToken ct)
        {
            _logger.LogInformation("📂 Opening finalization window for match {MatchId}, duration: {Duration}s",
                e.MatchId, e.Duration.TotalSeconds);

            // Each new window replaces the previous one. The old token is cancelled so a callback
            // already in flight skips its stop, and the new timer fires once after e.Duration
            // because its period is infinite.
            _finalizationWindowEnd = _clock.UtcNow + e.Duration;
            _finalizationCts?.Cancel();
            _finalizationCts?.Dispose();
            _finalizationCts = new CancellationTokenSource();
            var finalizationToken = _finalizationCts.Token;

            long windowGeneration;
            lock (_recordingLock)
            {
                // The generation is captured now, so the window's stop applies only to the
                // recording that was running when the window opened.
                windowGeneration = _recordingGeneration;
            }

            _finalizationTimer?.Dispose();
            _finalizationTimer = new Timer(_ =>
            {
                // The timer callback runs on a pool thread. It first claims the generation, but
                // only if it is still current, so a lobby transition arriving meanwhile skips a
                // redundant stop. The stop itself then runs on a separate task.
                if (finalizationToken.IsCancellationRequested)
                {
                    _logger.LogDebug("⏭️ Finalization timer fired but was cancelled, skipping stop");
                    return;
                }

                _logger.LogInformation("⏰ Finalization window elapsed, stopping recording");
                lock (_recordingLock)
                {
                    if (_recordingGeneration == windowGeneration)
                    {
                        _windowStoppedGeneration = windowGeneration;
                    }
                }
                // Clearing the end lets a later lobby transition stop directly instead of waiting
                // for a timer that has already fired.
                _finalizationWindowEnd = null;

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // The token is checked again because a discard, a lobby stop or a newer
                        // window may cancel it between the callback and this task running.
                        if (finalizationToken.IsCancellationRequested)
                        {
                            _logger.LogDebug("⏭️ Finalization stop cancelled during Task.Run");
                            return;
                        }

                        long currentGeneration;
                        lock (_recordingLock)
                        {
                            currentGeneration = _recordingGeneration;
                        }

                        // Example: the window opens at generation 3 and a new recording starts
                        // before the timer fires, making the generation 4. Since 4 is not 3, the
                        // newer recording keeps running.
                        if (currentGeneration != windowGeneration)
                        {
                            _logger.LogInformation("Finalization window elapsed, but a newer recording started after it opened (generation {Window} -> {Current}) - not stopping it",
                                windowGeneration, currentGeneration);
                            return;
                        }

                        await _orchestrator.StopAsync(CancellationToken.None);
                        lock (_recordingLock)
                        {
                            _recordingStarted = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, "Failed to stop recording after finalization window");
                        lock (_recordingLock)
                        {
                            // The claim is released only if it is still this window's own, so the
                            // lobby transition can stop the recording this failed stop left
                            // running.
                            if (_windowStoppedGeneration == windowGeneration)
                            {
                                _windowStoppedGeneration = -1L;
                            }
                        }
                    }
                });
            }, null, e.Duration, Timeout.InfiniteTimeSpan);

            return Task.CompletedTask;
        }

        private async Task OnStopRecordingAsync(StopRecording e, CancellationToken ct)
        {
            _logger.LogInformation("🛑 StopRecording intent received for match {MatchId}, delay: {Delay}ms",
                e.MatchId, e.Delay.TotalMilliseconds);

            // The delay uses the handler's token. If ct is cancelled during the wait, the
            // exception leaves the handler before the try, and no stop is attempted.
            if (e.Delay > TimeSpan.Zero)
            {
                await Task.Delay(e.Delay, ct);
            }

            try
            {
                // As in the lobby stop, the flag is cleared after both success and failure, so the
                // next match is not blocked.
                await _orchestrator.StopAsync(ct);
                lock (_recordingLock)
                {
                    _recordingStarted = false;
                    _logger.LogDebug("Recording state reset after StopRecording intent");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to stop recording from StopRecording intent");
                lock (_recordingLock)
                {
                    _recordingStarted = false;
                }
            }
        }

        private Task OnDiscardRecordingAsync(DiscardRecording e, CancellationToken ct)
        {
            _logger.LogInformation("🗑️ Discarding the recording of match {MatchId}: {Reason}", e.MatchId, e.Reason);

            // With DeclineRestOfMatch, every later start trigger of this match is refused until
            // the phase reaches MatchEnding or InLobby.
            if (e.DeclineRestOfMatch)
            {
                lock (_recordingLock)
                {
                    _declinedUntilLobby = true;
                }
            }

            // The pending finalization stop is cancelled so it cannot act on the recording being
            // discarded.
            _finalizationCts?.Cancel();
            _finalizationTimer?.Dispose();
            _finalizationTimer = null;
            _finalizationWindowEnd = null;

            // The discard runs on a pool task so the handler returns at once. When DiscardAsync
            // reports false, the recording in progress is stopped and kept. The flag is cleared
            // after either outcome, but not when the orchestrator throws.
            _ = Task.Run(async () =>
            {
                try
                {
                    if (!await _orchestrator.DiscardAsync(e.MatchId, e.Reason, CancellationToken.None))
                    {
                        _logger.LogWarning("The recording of match {MatchId} could not be discarded - stopping the recording in progress, kept, as an early exit does",
                            e.MatchId);
                        await _orchestrator.StopAsync(CancellationToken.None);
                    }

                    lock (_recordingLock)
                    {
                        _recordingStarted = false;
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to discard the recording of match {MatchId}", e.MatchId);
                }
            }, CancellationToken.None);

            return Task.CompletedTask;
        }

        private Task OnRecordingStartedEventAsync(RecordingStartedEvent e, CancellationToken ct)
        {
            lock (_recordingLock)
            {
                // Example: recordings R1 and R2 start in turn and get generations 1 and 2. A late
                // stop event for R1 then finds 1, not 2, and is ignored by
                // OnRecordingStoppedEventAsync.
                _recordingGeneration++;
                _startedGenerations[e.RecordingId] = _recordingGeneration;
                _logger.LogDebug("Recording {RecordingId} started - recording generation {Generation}",
                    e.RecordingId, _recordingGeneration);
            }
            return Task.CompletedTask;
        }

        private Task OnRecordingStoppedEventAsync(RecordingStoppedEvent e, CancellationToken ct)
        {
            lock (_recordingLock)
            {
                // The state is reset in two cases: when the id was never recorded, since Remove
                // returns false, and when the stopped recording's generation is still the current
                // one.
                if (_startedGenerations.Remove(e.RecordingId, out var stoppedGeneration) && stoppedGeneration != _recordingGeneration)
                {
                    _logger.LogInformation("RecordingStoppedEvent for recording {RecordingId} (generation {Stopped}) landed after a newer recording started (generation {Current}) - the recording in progress is left as it is",
                        e.RecordingId, stoppedGeneration, _recordingGeneration);
                    return Task.CompletedTask;
                }

                _logger.LogInformation("📡 RecordingStoppedEvent received for recording {RecordingId}, resetting recording state", e.RecordingId);
                _recordingStarted = false;
                _logger.LogDebug("Recording state reset after RecordingStoppedEvent");

                // Cancelling the hard timeout makes its pending delay throw
                // OperationCanceledException, which is logged as a normal stop. Nulling the field
                // makes HasArmedHardTimeout report false.
                _hardTimeoutCts?.Cancel();
                _hardTimeoutCts?.Dispose();
                _hardTimeoutCts = null;
            }
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync()
        {
            // Handlers are unsubscribed before the timers and tokens are torn down. Background
            // start, stop and discard tasks that are already queued are not awaited.
            _matchStartedSub.Dispose();
            _matchEndedSub.Dispose();
            _phaseChangedSub.Dispose();
            _openWindowSub.Dispose();
            _stopRecordingSub.Dispose();
            _recordingStoppedSub.Dispose();
            _recordingStartedSub.Dispose();
            _discardRecordingSub.Dispose();

            _finalizationTimer?.Dispose();
            _finalizationCts?.Cancel();
            _finalizationCts?.Dispose();
            _finalizationWindowEnd = null;

            lock (_recordingLock)
            {
                // The hard-timeout source is cancelled under the same lock that ArmHardTimeout
                // uses to swap it, so a concurrent re-arm cannot leave a live source behind the
                // null.
                _hardTimeoutCts?.Cancel();
                _hardTimeoutCts?.Dispose();
                _hardTimeoutCts = null;
            }

            return ValueTask.CompletedTask;
        }
    }
}
