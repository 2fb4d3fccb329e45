/*
 * Runs one match detector per game session, driven by session events from the event bus. A
 * session-start event records a SessionInfo with its own linked cancellation source. If the event
 * already carries a window handle, the detector starts at once; otherwise a later window-bound
 * event starts it. Starts are serialized by one semaphore: each re-checks the session map, fetches
 * the current session context and passes its frame bus to the detector, then flags the session as
 * started. Session end or service stop removes the session, stops and disposes its detector, then
 * cancels its token source.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Background service that manages match detection for game sessions
/// Listens for GameSessionStarted events and creates appropriate match detectors
/// </summary>
public sealed class MatchDetectionService : BackgroundService
{
    private readonly ILogger<MatchDetectionService> _logger;
    private readonly IMatchDetectorFactory _detectorFactory;
    private readonly IEventBus _eventBus;
    private readonly IGameSessionQuery _gameSessionQuery;
    /// <summary>
    /// Read once at construction. When false, sessions are still tracked but
    /// StartDetectorForSessionAsync returns before any detector is created.
    /// </summary>
    private readonly bool _detectionEnabled;
    private IDisposable? _sessionStartedSubscription;
    private IDisposable? _sessionEndedSubscription;
    private IDisposable? _windowBoundSubscription;
    /// <summary>
    /// Set by StopAsync or Dispose; every handler checks it on entry so events arriving during
    /// shutdown do nothing.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Holds each session from its start event until it ends. The DetectorStarted flag on the entry
    /// is what blocks a second start for the same session.
    /// </summary>
    private readonly ConcurrentDictionary<GameSessionId, SessionInfo> _sessions = new();
    /// <summary>
    /// A detector is added here before its StartAsync runs, so a session end that arrives mid-start
    /// can still find, stop and dispose it.
    /// </summary>
    private readonly ConcurrentDictionary<GameSessionId, IMatchDetector> _activeDetectors = new();
    /// <summary>
    /// Has a single permit, so at most one detector start runs at a time across all sessions.
    /// </summary>
    private readonly SemaphoreSlim _startLock = new(1, 1);

    public MatchDetectionService(
        ILogger<MatchDetectionService> logger,
        IMatchDetectorFactory detectorFactory,
        IEventBus eventBus,
        IGameSessionQuery gameSessionQuery,
        IOptions<MatchDetectionOptions>? options = null)
    {
        _logger = logger;
        _detectorFactory = detectorFactory;
        _eventBus = eventBus;
        _gameSessionQuery = gameSessionQuery;
        // Options are optional. Absence -> detection on.
        _detectionEnabled = options?.Value.Enabled ?? true;
    }

    /// <summary>
    /// The returned task completes only when stoppingToken is cancelled; all real work happens in
    /// the event handlers subscribed here.
    /// </summary>
    protected override Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("MatchDetectionService starting");

        if (!_detectionEnabled)
        {
            _logger.LogWarning("🔧 Match detection DISABLED (MatchDetection:Enabled=false) - no OCR will run and nothing records automatically; manual recording only. Measurement/dev flag, never for a shipped build.");
        }

        // Subscribe to game session events
        _sessionStartedSubscription = _eventBus.Subscribe<GameSessionStarted>((evt, ct) => OnGameSessionStartedAsync(evt, ct));
        // The subscription handles are kept in fields so StopAsync and Dispose can unsubscribe all
        // three handlers.
        _sessionEndedSubscription = _eventBus.Subscribe<GameSessionEnded>((evt, ct) => OnGameSessionEndedAsync(evt, ct));
        _windowBoundSubscription = _eventBus.Subscribe<GameWindowBound>((evt, ct) => OnGameWindowBoundAsync(evt, ct));

        _logger.LogInformation("MatchDetectionService initialized and listening for game session events");

        // Keep the service running - detectors will be managed per session
        return Task.Delay(Timeout.Infinite, stoppingToken);
    }

    private async Task OnGameSessionStartedAsync(GameSessionStarted evt, CancellationToken ct)
    {
        if (_disposed) return;

        var sessionId = new GameSessionId(evt.SessionId);
        _logger.LogInformation("Game session started: {GameName} (SessionId: {SessionId}, PID: {ProcessId})",
            evt.GameName, sessionId, evt.ProcessId);

        // Linked to the handler's token, so it cancels if that token cancels or when
        // StopSessionAsync ends the session. A pending start for the session then aborts.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // A repeated start event for the same id overwrites the entry and resets DetectorStarted
        // to false.
        _sessions[sessionId] = new SessionInfo(evt.GameName, cts, false);

        // Window binding can arrive with the GameSessionStarted event or separately via GameWindowBound.
        if (evt.WindowHandle != IntPtr.Zero)
        {
            await StartDetectorForSessionAsync(sessionId, evt.GameName, evt.WindowHandle, cts.Token);
        }
    }

    /// <summary>
    /// Handles GameWindowBound events (async window binding)
    /// </summary>
    private async Task OnGameWindowBoundAsync(GameWindowBound evt, CancellationToken ct)
    {
        if (_disposed) return;

        var sessionId = new GameSessionId(evt.SessionId);

        // Covers a window-bound event that arrives before the session's start event or after its
        // end; the event is only logged.
        if (!_sessions.TryGetValue(sessionId, out var session))
        {
            _logger.LogWarning("Window bound for unknown session {SessionId}", sessionId);
            return;
        }

        // Fast check without the lock; StartDetectorForSessionAsync checks again under the lock.
        if (session.DetectorStarted)
        {
            _logger.LogDebug("Match detector already started for session {SessionId}", sessionId);
            return;
        }

        _logger.LogInformation("Window bound for session {SessionId}: HWND=0x{Hwnd:X}",
            sessionId, evt.WindowHandle.ToInt64());

        // Uses the session's own token, not the event's, so ending the session cancels a start
        // that is still waiting on the lock or the context query.
        await StartDetectorForSessionAsync(sessionId, session.GameName, evt.WindowHandle, session.Cts.Token);
    }

    /// <summary>
    /// Starts the match detector for a specific session with the given HWND
    /// </summary>
    private async Task StartDetectorForSessionAsync(GameSessionId sessionId, string gameName, IntPtr hwnd, CancellationToken ct)
    {
        if (_disposed) return;

        // Wait for exclusive access before checking/starting to prevent race conditions
        await _startLock.WaitAsync(ct);
        // The lock wait sits outside the try. If the wait is cancelled, the exception reaches the
        // caller and finally never releases a permit that was not taken.
        try
        {
            // Re-check if detector was already started after acquiring lock (avoids race condition)
            if (_sessions.TryGetValue(sessionId, out var currentSession) && currentSession.DetectorStarted)
            {
                _logger.LogDebug("Match detector already started for session {SessionId} (race condition avoided)", sessionId);
                return;
            }

            var gameId = MapGameNameToId(gameName);

            if (!_detectionEnabled)
            {
                _logger.LogWarning("🔧 Match detection DISABLED - not starting a detector for {GameName} (session {SessionId}); no automatic recording", gameName, sessionId);
                return;
            }

            _logger.LogInformation("Starting match detection for {GameName} (ID: {GameId}, SessionId: {SessionId})",
                gameName, gameId, sessionId);

            var context = await _gameSessionQuery.GetCurrentContextAsync(ct);
            // The detector needs this session's frame bus. If the current context belongs to
            // another session, the throw lands in the catch below, which logs it and finds no
            // detector to stop.
            if (context is null || context.SessionId.Value != sessionId.Value)
            {
                _logger.LogError("Failed to get session context for {SessionId}", sessionId);
                throw new InvalidOperationException($"Session context unavailable or mismatched. Expected {sessionId}, got {context?.SessionId}");
            }

            // The session may have ended while the context query was awaited; its entry would then
            // already be gone.
            if (!_sessions.ContainsKey(sessionId))
            {
                _logger.LogInformation(
                    "Session {SessionId} ended before its match detector started; not starting one",
                    sessionId);
                return;
            }

            var detector = _detectorFactory.Create(gameId, hwnd);
            _activeDetectors[sessionId] = detector;

            await detector.StartAsync(sessionId, gameId, context.FrameBus, ct);

            // Fails only when the session entry was removed during StartAsync. The detector is
            // registered but no session owns it, so it is stopped here.
            if (!TryMarkDetectorStarted(sessionId))
            {
                _logger.LogInformation(
                    "Session {SessionId} ended while its match detector was starting; stopping it",
                    sessionId);
                await StopDetectorAsync(sessionId);
                return;
            }

            _logger.LogInformation("Match detection started successfully for session {SessionId}", sessionId);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start match detection for session {SessionId}", sessionId);
            // Removes and disposes the detector only if one was registered before the failure;
            // otherwise this does nothing.
            await StopDetectorAsync(sessionId);
        }
        finally
        {
            _startLock.Release();
        }
    }

    private async Task OnGameSessionEndedAsync(GameSessionEnded evt, CancellationToken ct)
    {
        if (_disposed) return;

        var sessionId = new GameSessionId(evt.SessionId);
        _logger.LogInformation("Game session ended: {SessionId} at {EndedAt}", sessionId, evt.EndedAt);

        await StopSessionAsync(sessionId);
    }

    private async Task StopSessionAsync(GameSessionId sessionId)
    {
        // TryRemove lets exactly one caller win for a given id, so a session is torn down only
        // once even if end and shutdown race. The detector is stopped before the token source is
        // cancelled and disposed.
        if (_sessions.TryRemove(sessionId, out var sessionInfo))
        {
            try
            {
                _logger.LogInformation("Stopping match detection for session {SessionId}", sessionId);
                await StopDetectorAsync(sessionId);
                sessionInfo.Cts.Cancel();
                sessionInfo.Cts.Dispose();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error stopping match detection for session {SessionId}", sessionId);
            }
        }
    }

    /// <summary>
    /// Compare-and-swap on the immutable record. TryUpdate succeeds only if the stored record still
    /// equals the one read; otherwise the loop rereads and retries. It returns false only once the
    /// session has been removed.
    /// </summary>
    private bool TryMarkDetectorStarted(GameSessionId sessionId)
    {
        while (_sessions.TryGetValue(sessionId, out var current))
        {
            var updated = current with { DetectorStarted = true };
            if (_sessions.TryUpdate(sessionId, updated, current))
            {
                return true;
            }
        }

        return false;
    }

    private async Task StopDetectorAsync(GameSessionId sessionId)
    {
        // Removing first means a detector is stopped and disposed at most once, even when
        // StopSessionAsync and a failed start reach it together.
        if (!_activeDetectors.TryRemove(sessionId, out var detector))
        {
            return;
        }

        try
        {
            await detector.StopAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error stopping match detector for session {SessionId}", sessionId);
        }
        finally
        {
            // Disposal runs even when StopAsync throws; that error is logged above.
            detector.Dispose();
        }
    }

    private string MapGameNameToId(string gameName)
    {
        // Null guard: a missing name is treated as "unknown".
        return Features.DetectionPolicies.Domain.GameIdCanonicalizer.Canonicalize(gameName ?? "unknown");
    }

    /// <summary>
    /// Sets _disposed and unsubscribes first, so no new session or start begins while existing
    /// sessions are being stopped.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("MatchDetectionService stopping");

        _disposed = true;

        // Unsubscribe from events
        _sessionStartedSubscription?.Dispose();
        _sessionStartedSubscription = null;
        _sessionEndedSubscription?.Dispose();
        _sessionEndedSubscription = null;
        _windowBoundSubscription?.Dispose();
        _windowBoundSubscription = null;

        var stopTasks = new List<Task>();
        // A snapshot of the keys; all sessions are then stopped concurrently through
        // StopSessionAsync.
        foreach (var sessionId in _sessions.Keys.ToArray())
        {
            stopTasks.Add(StopSessionAsync(sessionId));
        }

        if (stopTasks.Count > 0)
        {
            _logger.LogInformation("Stopping {Count} active match detection sessions", stopTasks.Count);
            await Task.WhenAll(stopTasks);
        }
        // Drops any entries added after the snapshot without stopping them.
        _sessions.Clear();
        _activeDetectors.Clear();

        // The base call cancels the token passed to ExecuteAsync, ending its infinite delay.
        await base.StopAsync(cancellationToken);
        _logger.LogInformation("MatchDetectionService stopped");
    }

    public override void Dispose()
    {
        // If StopAsync already ran, _disposed is true, so only base.Dispose executes below.
        if (!_disposed)
        {
            _disposed = true;
            _sessionStartedSubscription?.Dispose();
            _sessionEndedSubscription?.Dispose();
            _windowBoundSubscription?.Dispose();

            // Detectors are disposed without StopAsync, and any error from one is swallowed so the
            // rest are still released.
            foreach (var detector in _activeDetectors.Values)
            {
                try
                {
                    detector.Dispose();
                }
                catch
                {
                    // ignored
                }
            }

            foreach (var session in _sessions.Values)
            {
                try
                {
                    session.Cts.Cancel();
                    session.Cts.Dispose();
                }
                catch
                {
                    // ignored
                }
            }

            _sessions.Clear();
            _activeDetectors.Clear();
            _startLock.Dispose();
        }

        base.Dispose();
    }

    /// <summary>
    /// A record, so the with-expression and value equality support the compare-and-swap in
    /// TryMarkDetectorStarted.
    /// </summary>
    private record SessionInfo(
        string GameName,
        CancellationTokenSource Cts,
        bool DetectorStarted);
}
