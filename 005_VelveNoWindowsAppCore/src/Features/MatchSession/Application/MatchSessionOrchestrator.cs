using Microsoft.Extensions.Logging;
#pragma warning disable IDE0005
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
#pragma warning restore IDE0005
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application;

/// <summary>
/// Implementation of match session orchestration.
/// Handles automatic and manual recording lifecycle based on match events.
///
/// A recording can end without this orchestrator stopping it (for example when it
/// fails or is stopped elsewhere), so the active recording is also released when a
/// stopped or failed event for it arrives.
/// </summary>
public sealed class MatchSessionOrchestrator : IMatchSessionOrchestrator, IDisposable
{
    private readonly ILogger<MatchSessionOrchestrator> logger;
    private readonly IConfigFacade _configFacade;
    private readonly IRecordingOrchestrator recordingOrchestrator;
    private readonly IGameSessionQuery gameSessionQuery;
    private readonly IMatchStateManager _matchStateManager;
    private RecordingId? _activeRecordingId;

    /// <summary>
    /// The match the active recording is recording, captured when the recording starts.
    /// DiscardAsync checks the match it discards is the one being recorded before it
    /// stops the recording.
    /// </summary>
    private MatchId? _activeMatchId;

    /// <summary>
    /// Who asked for the active recording: null for a start by detection, or a value
    /// for a recording the user asked for (the manual one-shot). A recording the user
    /// started is never discarded by detection.
    /// </summary>
    private string? _activeTriggeredBy;

    /// <summary>
    /// The recording start that is in flight but whose recording has not been started
    /// yet. It holds the match the start was for, who asked, and the token source whose
    /// cancellation ends the wait. Guarded by _pendingStartGate.
    /// </summary>
    private MatchId? _pendingStartMatchId;
    /// <summary>
    /// This is null for a start by detection and "manual" for a start the user asked for, matching
    /// _activeTriggeredBy.
    /// </summary>
    private string? _pendingStartTriggeredBy;
    private CancellationTokenSource? _pendingStart;
    private readonly IDisposable _stoppedSub;
    private readonly IDisposable _failedSub;
    /// <summary>
    /// Start, stop, abort and discard each run one at a time under this lock. CancelPendingStart
    /// deliberately works outside it, so it can reach a start that holds the lock.
    /// </summary>
    private readonly SemaphoreSlim _recLock = new(1, 1); // prevent concurrent start/stop
    /// <summary>
    /// This gate guards only the three _pendingStart* fields. It is held briefly and never across
    /// an await.
    /// </summary>
    private readonly object _pendingStartGate = new();

    public MatchSessionOrchestrator(
        ILogger<MatchSessionOrchestrator> logger,
        IConfigFacade configFacade,
        IRecordingOrchestrator recordingOrchestrator,
        IGameSessionQuery gameSessionQuery,
        IMatchStateManager matchStateManager,
        IEventBus? eventBus = null)
    {
        this.logger = logger;
        _configFacade = configFacade;
        this.recordingOrchestrator = recordingOrchestrator;
        this.gameSessionQuery = gameSessionQuery;
        _matchStateManager = matchStateManager;

        // Subscribe to the recording's end so the active state is released when a
        // recording ends without this orchestrator stopping it.
        if (eventBus is not null)
        {
            // Without an event bus these subscriptions stay null. The orchestrator then learns of
            // a recording's end only through its own stop calls or the status check in
            // StartCoreAsync.
            _stoppedSub = eventBus.Subscribe<RecordingStoppedEvent>(OnRecordingStoppedAsync);
            _failedSub = eventBus.Subscribe<RecordingFailedEvent>(OnRecordingFailedAsync);
        }
    }

    // The recording this orchestrator is recording has stopped - let go of it so a
    // later StartAsync is not told a recording is already in progress when nothing is.
    private Task OnRecordingStoppedAsync(RecordingStoppedEvent e, CancellationToken ct)
    {
        ForgetIfActive(e.RecordingId, "stopped");
        return Task.CompletedTask;
    }

    // A recording failed: when it is the active match's recording, forget it so the
    // next match's recording can start.
    private Task OnRecordingFailedAsync(RecordingFailedEvent e, CancellationToken ct)
    {
        if (_activeRecordingId is not null && _activeMatchId == e.MatchId)
        {
            logger.LogDebug(
                "Recording failed event for match {MatchId}; forgetting active recording {RecordingId}",
                e.MatchId, _activeRecordingId);
            _activeRecordingId = null;
        }
        return Task.CompletedTask;
    }

    // Forget the active recording when the recording that ended is the one being recorded.
    // A different recording's ending says nothing about this one.
    private void ForgetIfActive(RecordingId recordingId, string why)
    {
        // The id is compared, so an event from an older or different recording leaves the active
        // one alone.
        if (_activeRecordingId == recordingId)
        {
            logger.LogDebug(
                "Recording {RecordingId} {Why} externally; clearing active recording",
                recordingId, why);
            _activeRecordingId = null;
        }
    }

    /// <summary>
    /// Force start match session recording automatically (called when game is detected).
    /// Equivalent to StartManualAsync(triggeredBy: null).
    /// </summary>
    public Task StartAsync(CancellationToken ct = default)
        => StartCoreAsync(triggeredBy: null, ct);

    /// <summary>
    /// Start recording the current match on the user's behalf: the same start as
    /// StartAsync, but with TriggeredBy = "manual", so the recording is never
    /// discarded by detection.
    /// </summary>
    public Task<RecordingId?> StartManualAsync(CancellationToken ct = default)
        => StartCoreAsync(triggeredBy: "manual", ct);

    /// <summary>
    /// The returned id is null only when no game session exists. An id still in progress is
    /// returned as it is, without a new start.
    /// </summary>
    private async Task<RecordingId?> StartCoreAsync(string? triggeredBy, CancellationToken ct)
    {
        // The wait happens before the try. If ct cancels it, the lock was never taken and the
        // finally's Release must not run.
        await _recLock.WaitAsync(ct);
        try
        {
            // First check if a recording already exists BEFORE clearing state
            if (_activeRecordingId != null)
            {
                // A null status means the recording orchestrator no longer knows this recording,
                // so the id left here is stale.
                var status = recordingOrchestrator.GetStatus(_activeRecordingId.Value);
                if (status != null) // Actual recording exists and is in progress
                {
                    logger.LogWarning("Recording already in progress, ignoring start request");
                    return _activeRecordingId;
                }

                // The recording already ended without this orchestrator witnessing it;
                // release it and start the next recording.
                logger.LogInformation(
                    "Recording {RecordingId} already stopped (its finalization may still be running); starting the next recording",
                    _activeRecordingId.Value);
                // The id is released under the lock, so no second start can see it in between.
                _activeRecordingId = null;
            }

            // Wait for recordings whose stop is still in progress before starting a new one.
            await recordingOrchestrator.WaitForStopsInProgressAsync(ct);

            // Active game session context must exist before a recording can start
            var context = await gameSessionQuery.GetCurrentContextAsync(ct);
            if (context == null)
            {
                logger.LogWarning("No active game session to record");
                return null;
            }

            logger.LogInformation("Starting match session recording for {GameName} (session: {SessionId})",
                context.GameName, context.SessionId);

            // Generate a unique match ID for this match
            var matchId = new MatchId(Guid.NewGuid());

            // Store game name for the match
            var gameName = GameIdCanonicalizer.Canonicalize(context.GameName);
            _matchStateManager.SetGameName(gameName);

            _matchStateManager.StartMatch(matchId, context.SessionId);

            logger.LogInformation("Starting recording for session {SessionId}, match {MatchId}",
                context.SessionId, matchId);

            // Make the recording start cancellable: a match abandoned or discarded while
            // this start is still waiting unwinds it. The token source is recorded where
            // CancelPendingStart can see it.
            using CancellationTokenSource startCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The pending start is published before the await below. A StopAsync, AbortAsync or
            // DiscardAsync that runs while the start waits can find it through CancelPendingStart
            // without taking _recLock, which the start is holding.
            lock (_pendingStartGate)
            {
                _pendingStart = startCts;
                _pendingStartMatchId = matchId;
                _pendingStartTriggeredBy = triggeredBy;
            }

            RecordingStartResult result;
            try
            {
                // startCts links the caller's ct, so either the caller or CancelPendingStart can
                // end the wait.
                result = await recordingOrchestrator.StartRecordingAsync(context.SessionId, matchId, ct: startCts.Token,
                    triggeredBy: triggeredBy);
            }
            catch
            {
                // The start failed or was cancelled: release the match that got no recording.
                _matchStateManager.ReleaseUnrecordedMatch(matchId);
                // Rethrowing lets the caller see the failure or the OperationCanceledException.
                // The active fields keep their earlier values.
                throw;
            }
            finally
            {
                // This is cleared on every path, success included, so CancelPendingStart never
                // cancels a token source whose start has already returned or been disposed.
                lock (_pendingStartGate)
                {
                    _pendingStart = null;
                    _pendingStartMatchId = null;
                    _pendingStartTriggeredBy = null;
                }
            }

            // The active fields are set only after the start returned. A failed or cancelled start
            // leaves no active recording behind.
            _activeRecordingId = result.RecordingId;
            _activeMatchId = matchId;
            _activeTriggeredBy = triggeredBy;

            logger.LogInformation("Match session recording started: {RecordingId} (new: {IsNew}, triggeredBy: {TriggeredBy})",
                result.RecordingId, result.IsNew, triggeredBy ?? "auto");
            return result.RecordingId;
        }
        finally
        {
            _recLock.Release();
        }
    }

    /// <summary>
    /// Unwind a recording start that is still waiting for the recording to begin.
    /// True when such a start was cancelled.
    /// </summary>
    public bool CancelPendingStart(string reason) =>
        CancelPendingStart(reason, matchId: null, automaticOnly: false);

    /// <summary>
    /// Cancels the in-flight wait of the recording start for <paramref name="matchId"/>
    /// (every in-flight start when null). Only the token source is touched under the gate.
    ///
    /// automaticOnly confines the cancellation to a start that detection began; a start
    /// the user asked for is left running.
    /// </summary>
    private bool CancelPendingStart(string reason, MatchId? matchId, bool automaticOnly)
    {
        lock (_pendingStartGate)
        {
            // A pending start is cancelled only when one exists, when it is for the requested
            // match (any match when matchId is null), and, with automaticOnly, when detection
            // began it (null triggeredBy). Otherwise nothing is touched and the result is false.
            if (_pendingStart is null
                || (matchId is not null && _pendingStartMatchId != matchId)
                || (automaticOnly && _pendingStartTriggeredBy is not null))
                return false;
            logger.LogInformation(
                "Cancelling the recording start for match {MatchId}, still waiting for the game's first frame: {Reason}",
                _pendingStartMatchId, reason);
            // The cancel runs inside the gate. StartCoreAsync clears _pendingStart under the same
            // gate before its using disposes the token source, so the source seen here has not
            // been disposed yet.
            _pendingStart.Cancel();
            return true;
        }
    }

    // Stop match session recording when match ends
    public async Task StopAsync(CancellationToken ct = default)
    {
        // A start for the match this stop ends may still be waiting; cancel it.
        // No-op when nothing is pending.
        CancelPendingStart("the match's recording is being stopped");

        await _recLock.WaitAsync(ct);
        try
        {
            // Reaching this point after CancelPendingStart cancelled a start is normal, because
            // that start recorded nothing.
            if (_activeRecordingId == null)
            {
                logger.LogWarning("No recording in progress, ignoring stop request");
                return;
            }

            logger.LogInformation("Stopping match session recording: {RecordingId}", _activeRecordingId);

            // If StopRecordingAsync throws, the active id is kept. A later stop or abort can try
            // again, and StartCoreAsync's status check still applies.
            await recordingOrchestrator.StopRecordingAsync(_activeRecordingId.Value, StopReason.MatchEnded, ct: ct);
            _activeRecordingId = null; // null means no recording in progress

            logger.LogInformation("Match session recording stopped successfully");
        }
        finally
        {
            _recLock.Release();
        }
    }

    /// <summary>
    /// Abort the current match session recording gracefully.
    /// Aborted matches: close foreground, invalid game mode, map load, queueing, etc.
    /// </summary>
    public async Task AbortAsync(string reason, CancellationToken ct = default)
    {
        // An abort concedes the match the same way a stop does: cancel a start that is
        // still waiting.
        CancelPendingStart("the recording is being aborted: " + reason);

        await _recLock.WaitAsync(ct);
        try
        {
            if (_activeRecordingId == null)
            {
                logger.LogWarning("No recording in progress to abort");
                return;
            }

            logger.LogWarning("Aborting match session recording: {Reason}, RecordingId: {RecordingId}",
                reason, _activeRecordingId);

            // Bound the stop to 5 seconds
            try
            {
                // There are two bounds. stopTimeout is handed to the recording orchestrator, and
                // stopCts cancels the call itself after 5 seconds even if the orchestrator
                // overruns it. abortCts fires on whichever comes first, the caller's ct or the 5
                // seconds.
                using var stopCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                using var abortCts = CancellationTokenSource.CreateLinkedTokenSource(ct, stopCts.Token);
                await recordingOrchestrator.StopRecordingAsync(
                    _activeRecordingId.Value,
                    StopReason.Error,
                    stopTimeout: TimeSpan.FromSeconds(5),
                    ct: abortCts.Token);

                logger.LogInformation("Match session recording aborted successfully");
            }
            catch (Exception ex)
            {
                // Failures are logged rather than thrown, so an abort does not fail its caller
                // once the lock is held.
                logger.LogError(ex, "Failed to abort recording gracefully");
            }
            finally
            {
                // The id is released even when the stop failed or timed out, so the next match can
                // start a recording.
                _activeRecordingId = null;
            }
        }
        finally
        {
            _recLock.Release();
        }
    }

    /// <summary>
    /// Discard the active recording because its match turned out to be a false start.
    /// The recording is stopped with StopReason.FalseStartDiscarded. False when the
    /// active recording does not match the given match or was started by the user.
    /// </summary>
    public async Task<bool> DiscardAsync(MatchId matchId, string reason, CancellationToken ct = default)
    {
        // A start for the discarded match may still be waiting - cancel it and wait
        // until the start has released the lock.
        if (CancelPendingStart("its match is discarded: " + reason, matchId, automaticOnly: true))
        {
            // The cancelled start still holds the lock until its catch has released the unrecorded
            // match. Taking and at once giving back the lock waits for that to finish. The result
            // is true because the discarded match never got a recording, so there is nothing left
            // to stop.
            await _recLock.WaitAsync(ct);
            _recLock.Release();
            return true;
        }

        await _recLock.WaitAsync(ct);
        try
        {
            // Only the active recording of this very match is discarded, so a discard
            // never stops a different match's recording.
            if (_activeRecordingId is not { } recordingId)
            {
                logger.LogInformation(
                    "Discard requested for match {MatchId} ({Reason}) but no recording is in progress",
                    matchId, reason);
                return false;
            }
            // An older or newer match's discard does not reach this recording, because only the
            // match captured at start is compared.
            if (_activeMatchId != matchId)
            {
                logger.LogWarning(
                    "Discard requested for match {MatchId} ({Reason}) but the recording in progress belongs to match {ActiveMatchId} - not discarding it",
                    matchId, reason, _activeMatchId);
                return false;
            }
            if (_activeTriggeredBy is not null)
            {
                // A recording the user started (manual one-shot) is never discarded
                // by detection.
                logger.LogInformation(
                    "Discard requested for match {MatchId} ({Reason}) but its recording was started by {TriggeredBy} - a recording the user started is never discarded by detection",
                    matchId, reason, _activeTriggeredBy);
                return false;
            }

            logger.LogInformation(
                "Discarding match session recording {RecordingId} for match {MatchId}: {Reason}",
                recordingId, matchId, reason);

            // The id is cleared only if the stop completes. When it throws, the recording stays
            // active for a later stop or abort.
            await recordingOrchestrator.StopRecordingAsync(
                recordingId,
                StopReason.FalseStartDiscarded,
                ct: ct);
            _activeRecordingId = null;
            return true;
        }
        finally
        {
            _recLock.Release();
        }
    }

    public void Dispose()
    {
        _stoppedSub?.Dispose();
        _failedSub?.Dispose();
        _recLock?.Dispose();
    }
}
