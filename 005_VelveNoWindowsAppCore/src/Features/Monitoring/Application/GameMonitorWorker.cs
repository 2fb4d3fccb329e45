using Microsoft.Extensions.Logging;
using VelveNo.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Monitoring.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.GameSession.Application;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.Monitoring.Application;

/// <summary>
/// Worker that monitors game processes and windows, starting/stopping game sessions.
/// Implements complete state tracking for processes and windows with binding logic.
/// </summary>
public sealed class GameMonitorWorker : IStartupParticipant
{
    private readonly IGameProcessMonitor _processMonitor;
    private readonly IWindowMonitor _windowMonitor;
    private readonly IGameSessionOrchestrator _sessionOrchestrator;
    private readonly IAgentGate _agentGate;
    private readonly IReadOnlyDictionary<string, GameDefinition> _gameDefinitions;
    private readonly ILogger<GameMonitorWorker> _logger;

    private CancellationTokenSource? _stoppingCts;
    private Task? _executeTask;

    // Central state tracker for all monitored processes
    private readonly ConcurrentDictionary<int, TrackedProcess> _trackedByPid = new();

    // Configuration for binding retries
    private readonly TimeSpan _bindingWindow = TimeSpan.FromSeconds(10);
    private readonly TimeSpan _bindingRetryCooldown = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Mutable only through the init accessor; the backoff grows from this base per attempt up to
    /// the maximum delay.
    /// </summary>
    private TimeSpan _sessionRetryCooldown = TimeSpan.FromSeconds(5);
    private readonly TimeSpan _sessionRetryMaxCooldown = TrackedProcess.MaxSessionRetryDelay;

    // Recording state; null when the Recording feature is not registered. Resolved lazily.
    private readonly Lazy<IRecordingOrchestrator>? _recordings;
    private readonly IIdentityContext? _identity;

    /// <summary>
    /// Base delay before a session that ended is retried while its game keeps running;
    /// the backoff grows per attempt up to the maximum retry delay.
    /// </summary>
    internal TimeSpan SessionRetryCooldown
    {
        get => _sessionRetryCooldown;
        init => _sessionRetryCooldown = value;
    }

    public GameMonitorWorker(
        IGameProcessMonitor processMonitor,
        IWindowMonitor windowMonitor,
        IGameSessionOrchestrator sessionOrchestrator,
        IAgentGate agentGate,
        IEnumerable<GameDefinition> gameDefinitions,
        ILogger<GameMonitorWorker> logger,
        IIdentityContext? identity = null,
        Lazy<IRecordingOrchestrator>? recordings = null)
    {
        _identity = identity;
        _recordings = recordings;
        _processMonitor = processMonitor ?? throw new ArgumentNullException(nameof(processMonitor));
        _windowMonitor = windowMonitor ?? throw new ArgumentNullException(nameof(windowMonitor));
        _sessionOrchestrator = sessionOrchestrator ?? throw new ArgumentNullException(nameof(sessionOrchestrator));
        _agentGate = agentGate ?? throw new ArgumentNullException(nameof(agentGate));
        // Definitions without a process name are dropped; a duplicate name in any letter case
        // makes ToDictionary throw, so the worker fails to construct.
        _gameDefinitions = (gameDefinitions ?? throw new ArgumentNullException(nameof(gameDefinitions)))
            .Where(g => !string.IsNullOrEmpty(g.ProcessName))
            .ToDictionary(g => g.ProcessName!, StringComparer.OrdinalIgnoreCase);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string Name { get; } = "Game Monitor";

    public StartupStages Stage { get; } = StartupStages.Producers;

    public int Priority => 0;

    #region IStartupParticipant

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Execution runs in the background so startup of later participants is not held up by
        // monitoring.
        _stoppingCts = new CancellationTokenSource();
        _executeTask = ExecuteAsync(_stoppingCts.Token);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        try
        {
            _stoppingCts?.Cancel();
        }
        catch
        {
            // Ignore
        }

        // If we ever started, wait for execution to finish cleanly
        if (_executeTask is not null)
        {
            // Waits for the loop to finish its cleanup, but returns early when the host's stop
            // token fires; Timeout.Infinite only ends through that token.
            await Task.WhenAny(_executeTask, Task.Delay(Timeout.Infinite, cancellationToken));
        }
    }

    #endregion

    #region Main Loop

    /// <summary>
    /// Main execution loop for the worker.
    /// </summary>
    private async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation($"Starting {nameof(GameMonitorWorker)}");

        _processMonitor.ProcessStarted += OnProcessStarted;
        _processMonitor.ProcessExited += OnProcessExited;
        // Monitors only *report* failures; without this subscription a backend that stops
        // observing would look indistinguishable from idle.
        _processMonitor.MonitoringError += OnProcessMonitorError;
        _windowMonitor.WindowBound += OnWindowBound;
        _windowMonitor.WindowInvalidated += OnWindowInvalidated;
        _windowMonitor.MonitoringError += OnWindowMonitorError;

        _agentGate.StateChanged += OnAgentGateStateChanged;
        if (_identity is not null)
            _identity.IdentityChanged += OnIdentityChanged;
        try
        {
            await _windowMonitor.StartAsync(stoppingToken);
            // The window monitor starts first so Watch calls made from the initial scan's
            // ProcessStarted events have a running monitor.
            await _processMonitor.StartAsync(stoppingToken);

            // Reports processes already running at startup, which would otherwise never raise
            // ProcessStarted.
            _processMonitor.TriggerScan();

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    await ProcessBindingRetries(stoppingToken);
                    await ProcessSessionRetries(stoppingToken);
                    // The one-second delay sets how often binding and session retries are checked;
                    // cooldowns shorter than that are rounded up to the next tick.
                    await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Error in {nameof(GameMonitorWorker)} main loop");
                    // A failing tick backs off five seconds so a persistent error does not spin
                    // the loop.
                    await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
                }
            }
        }
        finally
        {
            _logger.LogInformation($"Stopping {nameof(GameMonitorWorker)}");

            // Handlers are removed before the monitors stop and the entries are cleared, so no
            // late event re-adds a process during cleanup.
            _processMonitor.ProcessStarted -= OnProcessStarted;
            _processMonitor.ProcessExited -= OnProcessExited;
            _processMonitor.MonitoringError -= OnProcessMonitorError;
            _windowMonitor.WindowBound -= OnWindowBound;
            _windowMonitor.WindowInvalidated -= OnWindowInvalidated;
            _windowMonitor.MonitoringError -= OnWindowMonitorError;
            _agentGate.StateChanged -= OnAgentGateStateChanged;
            if (_identity is not null)
                _identity.IdentityChanged -= OnIdentityChanged;

            _processMonitor.Stop();
            _windowMonitor.Stop();

            foreach (var tracked in _trackedByPid.Values)
            {
                try
                {
                    if (tracked.Handle is not null)
                        await _sessionOrchestrator.EndSessionAsync(tracked.Handle, CancellationToken.None);
                    tracked.CancelAndDispose();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error cleaning up tracked process {ProcessId}", tracked.ProcessId);
                }
            }
            // Cleared after all sessions are ended so nothing is retried during shutdown.
            _trackedByPid.Clear();
        }
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// Handles new game process detection.
    /// </summary>
    private void OnProcessStarted(TrackedGameProcess process)
    {
        try
        {
            if (!_gameDefinitions.TryGetValue(process.GameKey, out var definition))
            {
                _logger.LogWarning("No game definition found for key: {GameKey}", process.GameKey);
                return;
            }

            var tracked = TrackedProcess.CreateNew(definition, process.ProcessId);

            // A PID already tracked keeps its existing entry; a duplicate start report is ignored.
            if (_trackedByPid.TryAdd(process.ProcessId, tracked))
            {
                _logger.LogInformation("Started tracking game process: {GameName} (PID: {ProcessId})", definition.GameName, process.ProcessId);
                _windowMonitor.Watch(process.ProcessId);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling process started: {ProcessId}", process.ProcessId);
        }
    }

    /// <summary>
    /// Handles game process exit.
    /// </summary>
    private void OnProcessExited(TrackedGameProcess process)
    {
        try
        {
            // Removing first means later updates for this PID, including an in-flight session
            // start, see no entry and end their session as orphaned.
            if (_trackedByPid.TryRemove(process.ProcessId, out var tracked))
            {
                _logger.LogInformation("Process exited: {GameName} (PID: {ProcessId})", tracked.Definition.GameName, process.ProcessId);

                _windowMonitor.Unwatch(process.ProcessId);

                if (tracked.Handle is not null)
                {
                    // Ending runs off the event thread with no token, so a slow end never blocks
                    // the monitor's event delivery and is not cut short by shutdown.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await _sessionOrchestrator.EndSessionAsync(tracked.Handle, CancellationToken.None);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Error ending session for process {ProcessId}", process.ProcessId);
                        }
                    });
                }

                // Cancels the lifetime token passed to the session start and retarget calls for
                // this process.
                tracked.CancelAndDispose();
                // Yielding games that waited for this game to go away get no window event of
                // their own, so without a retry they would sit sessionless. Retry right away.
                if (!tracked.Definition.YieldsToOtherGames && _trackedByPid.Values.Any(
                        t => t.Definition.YieldsToOtherGames && t.Hwnd is not null && t.Handle is null))
                    SafeVoid.Run(() => RetrySessionsAsync($"{tracked.Definition.GameName} closed"),
                        _logger, nameof(OnProcessExited));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling process exited: {ProcessId}", process.ProcessId);
        }
    }

    /// <summary>
    /// Handles window binding events.
    /// </summary>
    private void OnWindowBound(WindowBinding binding)
    {
        try
        {
            if (!_trackedByPid.TryGetValue(binding.ProcessId, out var tracked))
            {
                _logger.LogWarning("Window bound for untracked process: {ProcessId}", binding.ProcessId);
                return;
            }

            // Read before the update so the log below can show the old window next to the new one.
            var rebound = tracked.Hwnd is not null && tracked.Hwnd != binding.Hwnd;
            var updated = UpdateTrackedState(binding.ProcessId, t => t.WithWindow(binding.Hwnd));

            if (updated is null)
            {
                _logger.LogWarning("Failed to update tracked process with window: {ProcessId}", binding.ProcessId);
                return;
            }

            if (rebound)
            {
                _logger.LogInformation("Window rebound for {GameName} (PID: {ProcessId}): {OldHwnd} -> {NewHwnd}",
                    updated.Definition.GameName, binding.ProcessId, tracked.Hwnd, binding.Hwnd);
            }
            else
            {
                _logger.LogInformation("Window bound for {GameName} (PID: {ProcessId}): {Hwnd}",
                    updated.Definition.GameName, binding.ProcessId, binding.Hwnd);
            }

            if (updated.Handle is not null)
            {
                // A new HWND for a process with a live session: re-target the capture instead
                // of ending the session.
                if (updated.Handle.WindowHandle != binding.Hwnd)
                {
                    var handle = updated.Handle;
                    _logger.LogInformation(
                        "Window for {GameName} (PID: {ProcessId}) changed to {NewHwnd} while session {SessionId} is live; re-targeting capture from {SessionHwnd}",
                        updated.Definition.GameName, binding.ProcessId, binding.Hwnd, handle.SessionId, handle.WindowHandle);
                    _ = Task.Run(() => RetargetSessionAsync(binding, handle, updated.LifetimeToken));
                }
                return;
            }

            // Skips starting while an attempt is in flight; TryStartSession repeats this check
            // atomically anyway.
            if (!updated.IsStartingSession)
            {
                _ = Task.Run(async () => await TryStartSession(binding.ProcessId));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling window bound: {ProcessId}", binding.ProcessId);
        }
    }

    /// <summary>
    /// Handles window invalidation events.
    /// </summary>
    private void OnWindowInvalidated(WindowLost lost)
    {
        try
        {
            if (!_trackedByPid.TryGetValue(lost.ProcessId, out var tracked))
            {
                return;
            }

            // Only the tracked window state changes; a live session is not ended here, and its own
            // end path handles a capture that stops.
            var updated = UpdateTrackedState(lost.ProcessId, t => t.WithWindowLost(lost.Reason));

            if (updated is not null)
            {
                _logger.LogInformation("Window lost for {GameName} (PID: {ProcessId}): {Reason}",
                    tracked.Definition.GameName, lost.ProcessId, lost.Reason);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling window invalidated: {ProcessId}", lost.ProcessId);
        }
    }

    /// <summary>
    /// Handles agent gate state changes (auth/token availability).
    /// </summary>
    private void OnAgentGateStateChanged(bool isOpen)
    {
        // Only opening the gate can let new sessions start; closing it changes nothing here.
        if (!isOpen)
        {
            return;
        }

        SafeVoid.Run(OnAgentGateStateChangedCoreAsync, _logger, nameof(OnAgentGateStateChanged));
    }

    /// <summary>
    /// A known identity state retries deferred sessions immediately instead of waiting out
    /// the session retry backoff.
    /// </summary>
    private void OnIdentityChanged(object? sender, EventArgs e)
    {
        // A signed-out identity cannot start sessions yet, so no retry is triggered for it.
        if (_identity is null || _identity.IdentityState == IdentityState.Unauthenticated)
            return;

        SafeVoid.Run(() => RetrySessionsAsync("sign-in"), _logger, nameof(OnIdentityChanged));
    }

    private Task OnAgentGateStateChangedCoreAsync()
        => RetrySessionsAsync("gate opened");

    /// <summary>
    /// Starts sessions for every tracked window that is bound but has none - called when the
    /// agent gate opens, an identity signs in or a game that others yield to exits.
    /// </summary>
    private async Task RetrySessionsAsync(string trigger)
    {
        try
        {
            _logger.LogDebug("{Trigger}: checking for sessions that need to start", trigger);

            // Find all tracked processes that have windows but no sessions; skip the
            // session-starting ones - their own path completes or fails them
            var trackedWithoutSessions = _trackedByPid.Values
                .Where(t => t.Hwnd is not null && t.Handle is null && !t.IsStartingSession)
                .ToList();

            if (trackedWithoutSessions.Any())
            {
                _logger.LogInformation(
                    "Found {Count} tracked processes that need sessions after {Trigger}",
                    trackedWithoutSessions.Count, trigger);

                foreach (var tracked in trackedWithoutSessions)
                {
                    _logger.LogDebug(
                        "Retrying session start for {GameName} (PID: {ProcessId}) after auth",
                        tracked.Definition.GameName, tracked.ProcessId);
                    // Starts run one after another, so an earlier non-yielding game can claim the
                    // slot before later yielding ones are checked by YieldsNow.
                    await TryStartSession(tracked.ProcessId);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling agent gate state change");
        }
    }

    #endregion

    #region Session Management

    /// <summary>
    /// True while another process is running whose game takes capture precedence - this
    /// process's session waits until that game's process exits. Checked at start time and
    /// re-checked when the gating game's own process exits.
    /// </summary>
    private bool YieldsNow(TrackedProcess tracked)
        => tracked.Definition.YieldsToOtherGames
           && _trackedByPid.Values.Any(t => t.ProcessId != tracked.ProcessId
               && !t.Definition.YieldsToOtherGames
               && t.Hwnd is not null);

    /// <summary>
    /// Ends the sessions of running processes whose game yields to `starter`'s game, so the
    /// interactive game takes the capture slot from a process that grabbed it first.
    /// </summary>
    private async Task EndYieldingSessionsAsync(TrackedProcess starter)
    {
        var yielding = _trackedByPid.Values
            .Where(t => t.ProcessId != starter.ProcessId
                && t.Definition.YieldsToOtherGames && t.Handle is not null)
            .ToList();

        foreach (var tracked in yielding)
        {
            _logger.LogInformation(
                "{GameName} (PID: {ProcessId}) gives up session {SessionId} to {OtherGame} (PID: {OtherProcessId})",
                tracked.Definition.GameName, tracked.ProcessId, tracked.Handle.SessionId,
                starter.Definition.GameName, starter.ProcessId);
            try
            {
                await _sessionOrchestrator.EndSessionAsync(tracked.Handle, CancellationToken.None);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error ending session {SessionId} for process {ProcessId}",
                    tracked.Handle.SessionId, tracked.ProcessId);
            }
        }
    }

    /// <summary>
    /// The first running session that is recording a match, among processes whose game yields
    /// to `starter`'s; null when none is. A match in progress is never interrupted - the
    /// starter waits until it ends, then takes the slot through the normal retry path.
    /// </summary>
    private TrackedProcess? YieldingProcessRecordingAMatch(TrackedProcess starter)
    {
        var yielding = _trackedByPid.Values
            .Where(t => t.ProcessId != starter.ProcessId
                && t.Definition.YieldsToOtherGames && t.Handle is not null)
            .ToList();
        // Without the Recording feature no match can be detected, so the starter never waits.
        if (yielding.Count == 0 || _recordings is null)
            return null;

        IRecordingOrchestrator? recordings;
        // Resolving the lazy recording state can throw; the starter then proceeds as if no match
        // were running.
        try { recordings = _recordings.Value; }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Recording state unavailable; {GameName} (PID: {ProcessId}) does not wait for a match",
                starter.Definition.GameName, starter.ProcessId);
            return null;
        }
        return recordings is not null
            ? yielding.FirstOrDefault(t => recordings.IsRecording(new GameSessionId(t.Handle!.SessionId)))
            : null;
    }

    /// <summary>
    /// Attempts to start a session for a tracked process.
    /// </summary>
    private async Task TryStartSession(int processId)
    {
        bool startedToWait = false;
        if (_trackedByPid.TryGetValue(processId, out var tracked))
        {
            // A yielding game never starts while a non-yielding game with a window is running; it
            // is re-checked when that game's process exits and on each session retry pass.
            if (YieldsNow(tracked))
            {
                _logger.LogDebug("Session for {GameName} (PID: {ProcessId}) waits: another game is running",
                    tracked.Definition.GameName, processId);
                return;
            }

            if (!tracked.Definition.YieldsToOtherGames)
            {
                // A yielding game that already holds a recording session outranks this one -
                // a match in progress is never interrupted. Re-log at information level only
                // when the waited-for process changes.
                if (YieldingProcessRecordingAMatch(tracked) is { } recording)
                {
                    // Logging at information level only when the waited-for PID changes keeps the
                    // once-per-second retry loop from flooding the log while a match runs.
                    startedToWait = tracked.WaitingForMatchOf != recording.ProcessId;
                    if (startedToWait)
                        UpdateTrackedState(processId, t => t.WithWaitingForMatchOf(recording.ProcessId));
                    _logger.Log(startedToWait ? LogLevel.Information : LogLevel.Debug,
                        "Session for {GameName} (PID: {ProcessId}) waits: {OtherGame} (PID: {OtherProcessId}) is recording a match in session {SessionId}, which another game never takes over mid-match",
                        tracked.Definition.GameName, processId, recording.Definition.GameName,
                        recording.ProcessId, recording.Handle!.SessionId);
                    return;
                }
                if (tracked.WaitingForMatchOf is { } waitedFor)
                {
                    UpdateTrackedState(processId, t => t.WithWaitingForMatchOf(null));
                    _logger.LogInformation("The match PID {OtherProcessId} was recording has ended; {GameName} (PID: {ProcessId}) can take the session over",
                        waitedFor, tracked.Definition.GameName, processId);
                }

                // Sessions of yielding games are ended before this game claims the slot, so both
                // never capture at the same time; failures are logged and do not stop this start.
                await EndYieldingSessionsAsync(tracked);
            }
        }

        // Mark this PID's single session attempt as in flight (atomic; null when no retry is due)
        var tracked2 = UpdateTrackedState(processId, t =>
            t.Hwnd is not null && t.Handle is null && !t.IsStartingSession
                ? t.WithSessionStarting()
                : null);

        if (tracked2 is null)
        {
            return;
        }

        GameSessionHandle? handle = null;
        try
        {
            var lifetimeToken = tracked2.LifetimeToken;
            handle = await _sessionOrchestrator.StartAsync(
                tracked2.Definition.GameName ?? "Unknown",
                tracked2.Hwnd!.Value,
                StartMode.Automatic,
                lifetimeToken);

            var sessionHandle = handle;
            if (sessionHandle is null)
            {
                _logger.LogDebug("Session not started for {Game} (PID {Pid}) - gates likely closed or AutoRecord disabled",
                    tracked2.Definition.GameName, tracked2.ProcessId);

                const string failureReason = "Gates closed or AutoRecord off";
                UpdateTrackedState(processId, t => t.WithBindingAttempt(failureReason).WithSessionStartFailed(failureReason));
                return;
            }

            // Binding only succeeds while the slot is still empty; a null result means the process
            // was removed or another session got there first, and the branch below ends the
            // surplus session.
            var bound = UpdateTrackedState(processId, t => t.Handle is null ? t.WithHandle(sessionHandle) : null);

            // The process exited (and its tracking was replaced or removed) while the session
            // was starting - the session's owner is gone. End it now.
            if (bound is null || lifetimeToken.IsCancellationRequested)
            {
                _logger.LogInformation(
                    "Process {ProcessId} ({GameName}) went away while its session was starting; ending session {SessionId}",
                    tracked2.ProcessId, tracked2.Definition.GameName, sessionHandle.SessionId);
                await EndOrphanedSessionAsync(sessionHandle, tracked2.ProcessId);
                return;
            }

            _logger.LogInformation("Session started for {GameName} (PID: {ProcessId})",
                tracked2.Definition.GameName, tracked2.ProcessId);

            _ = WatchSessionEndAsync(processId, sessionHandle);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start session for process {ProcessId}", tracked2.ProcessId);

            // The exception message doubles as the failure reason shown in later retry logs.
            UpdateTrackedState(processId, t => t.WithBindingAttempt(ex.Message).WithSessionStartFailed(ex.Message));
        }
    }

    /// <summary>
    /// Keeps a live session and moves its capture to a new window, as long as the process
    /// is still tracked under the same session and window (otherwise the binding is stale
    /// - the process exited or bound again between the event and this task running).
    /// </summary>
    private async Task RetargetSessionAsync(
        WindowBinding binding, GameSessionHandle handle, CancellationToken lifetimeToken)
    {
        try
        {
            // The binding is stale if the process left, its session changed, or a newer window was
            // bound between the event and this task running; re-targeting then would move capture
            // to the wrong window.
            if (!_trackedByPid.TryGetValue(binding.ProcessId, out var current)
                || !ReferenceEquals(current.Handle, handle)
                || current.Hwnd != binding.Hwnd)
            {
                _logger.LogDebug("Skipping a stale re-target to {Hwnd} for PID {ProcessId}",
                    binding.Hwnd, binding.ProcessId);
                return;
            }

            // A false result after cancellation means the process is going away, so no warning is
            // logged for it.
            if (!await _sessionOrchestrator.RetargetWindowAsync(
                    handle, binding.Hwnd, binding.IsFullscreen, lifetimeToken)
                && !lifetimeToken.IsCancellationRequested)
            {
                _logger.LogWarning(
                    "Session {SessionId} could not follow the new window {Hwnd} (PID {ProcessId}); it ends and restarts after the backoff",
                    handle.SessionId, binding.Hwnd, binding.ProcessId);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error re-targeting session {SessionId} to window {Hwnd}",
                handle.SessionId, binding.Hwnd);
        }
    }

    /// <summary>
    /// Waits for a locally started session to end and, when the game is still tracked under
    /// that session, records the end so the retry loop starts a new session after the
    /// backoff; the backoff grows per failure.
    /// </summary>
    private async Task WatchSessionEndAsync(int processId, GameSessionHandle handle)
    {
        try
        {
            await handle.Completion.ConfigureAwait(false);

            // Shutdown ends every session; that is not a failure to recover from.
            if (_stoppingCts?.IsCancellationRequested == true)
            {
                return;
            }

            // Only records the end when the tracked handle is still this one; a retargeted,
            // replaced or removed entry is left alone.
            var tracked = UpdateTrackedState(processId, t =>
                ReferenceEquals(t.Handle, handle) ? t.WithSessionEnded(handle.FailureReason ?? "session ended") : null);

            if (tracked is null)
            {
                return;
            }

            // The game is still running without a session - retry after the cooldown.
            _logger.LogWarning(
                "Session {SessionId} for {GameName} (PID: {ProcessId}) ended while the game is still running ({Reason}); a new session starts in {Delay:F0} s",
                handle.SessionId, tracked.Definition.GameName, processId, tracked.LastSessionFailureReason,
                TrackedProcess.SessionRetryDelay(tracked.SessionAttempts, _sessionRetryCooldown, _sessionRetryMaxCooldown).TotalSeconds);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error handling the end of session {SessionId} for process {ProcessId}",
                handle.SessionId, processId);
        }
    }

    private async Task EndOrphanedSessionAsync(GameSessionHandle handle, int processId)
    {
        try
        {
            await _sessionOrchestrator.EndSessionAsync(handle, CancellationToken.None);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error ending session {SessionId} for process {ProcessId}", handle.SessionId, processId);
        }
    }

    /// <summary>
    /// Processes binding retries for tracked processes.
    /// </summary>
    private async Task ProcessBindingRetries(CancellationToken cancellationToken)
    {
        // Find processes that may need binding retry (cooldown elapsed); skip the
        // session-starting ones - binding them would race their single session attempt
        var retryCandidates = _trackedByPid.Values
            .Where(t => t.ShouldRetryBinding(_bindingWindow, _bindingRetryCooldown) && !t.IsStartingSession)
            .ToList();

        foreach (var candidate in retryCandidates)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            // Stamp the attempt time, so the cooldown applies to manual retries too
            var marked = UpdateTrackedState(candidate.ProcessId, t => t.WithBindingAttempt());
            if (marked is null)
                continue;

            // Watch is called again on every retry so a window that appeared without an event is
            // still picked up.
            _windowMonitor.Watch(candidate.ProcessId);

            if (_windowMonitor.TryGetWindow(candidate.ProcessId, out var binding))
            {
                // Process the window binding
                var tracked = UpdateTrackedState(candidate.ProcessId, t => t.WithWindow(binding.Hwnd));
                if (tracked is not null && tracked.Handle is null && !tracked.IsStartingSession)
                {
                    await TryStartSession(candidate.ProcessId);
                }
            }
            else
            {
                _logger.LogDebug("Retry {Attempt} for {GameName} (PID: {ProcessId}) - no window yet{Reason}",
                    marked.BindAttempts, candidate.Definition.GameName, candidate.ProcessId,
                    marked.LastWindowLossReason is not null ? $" (last loss: {marked.LastWindowLossReason})" : "");
            }
        }
    }

    /// <summary>
    /// Re-runs session start for bound processes whose session ended, after the per-attempt
    /// backoff - the only recovery for a game whose process outlives a failed first attempt
    /// and that produces no further window events.
    /// </summary>
    private async Task ProcessSessionRetries(CancellationToken cancellationToken)
    {
        var retryCandidates = _trackedByPid.Values
            .Where(t => t.ShouldRetrySession(_sessionRetryCooldown, _sessionRetryMaxCooldown)
                && !YieldsNow(t))
            .ToList();

        foreach (var candidate in retryCandidates)
        {
            if (cancellationToken.IsCancellationRequested)
                break;

            _logger.LogDebug(
                "Retrying session start for {GameName} (PID: {ProcessId}) - attempt {Attempt} after a {Delay:F0} s backoff",
                candidate.Definition.GameName, candidate.ProcessId, candidate.SessionAttempts + 1,
                TrackedProcess.SessionRetryDelay(candidate.SessionAttempts, _sessionRetryCooldown, _sessionRetryMaxCooldown).TotalSeconds);

            await TryStartSession(candidate.ProcessId);
        }
    }

    /// <summary>
    /// Attempts to retrieve a tracked process by its ID.
    /// </summary>
    internal bool TryGetTracked(int processId, out TrackedProcess tracked) => _trackedByPid.TryGetValue(processId, out tracked);

    /// <summary>
    /// Atomically updates tracked state using compare-and-swap.
    /// </summary>
    private TrackedProcess? UpdateTrackedState(
        int processId,
        Func<TrackedProcess, TrackedProcess?> transformer)
    {
        // Ten compare-and-swap rounds with a short spin; on exhaustion the update is dropped with
        // a warning and the caller sees null as if the entry were gone.
        const int MaxRetries = 10;
        for (int i = 0; i < MaxRetries; i++)
        {
            if (!_trackedByPid.TryGetValue(processId, out var current))
            {
                return null;
            }

            // The transformer may run several times under contention, so it must have no side
            // effects; returning null aborts the update without writing.
            var updated = transformer(current);
            if (updated is null)
            {
                return null;
            }

            if (_trackedByPid.TryUpdate(processId, updated, current))
            {
                return updated;
            }

            // Brief pause before retry
            Thread.SpinWait(10);
        }

        _logger.LogWarning("Failed to update tracked state after {MaxRetries} attempts for PID {ProcessId}",
            MaxRetries, processId);
        return null;
    }

    /// <summary>
    /// Handles process monitoring errors.
    /// </summary>
    private void OnProcessMonitorError(MonitoringError error)
    {
        _logger.LogWarning(error.Exception, "Process monitor error: {Message} (Recoverable: {Recoverable})",
            error.Message, error.Recoverable);
    }

    /// <summary>
    /// Handles window monitoring errors by logging them.
    /// </summary>
    private void OnWindowMonitorError(MonitoringError error)
    {
        _logger.LogWarning(error.Exception, "Window monitor error: {Message} (Recoverable: {Recoverable})",
            error.Message, error.Recoverable);
    }

    #endregion
}
