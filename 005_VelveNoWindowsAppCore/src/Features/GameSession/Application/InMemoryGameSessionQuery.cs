/*
 * Keeps an in-memory view of live game sessions and their runtime resources, built only from
 * events received on the bus. Session metadata sits in one dictionary keyed by session id: it is
 * added when a session starts and updated when its window is bound. Runtime resources sit in a
 * second dictionary, filled by the runtime-bound event. GetCurrentContextAsync joins the two for
 * the most recently started session and yields null until both entries exist. End and failure
 * events remove the id from both maps, an unbind removes only the runtime entry, and disposal
 * cancels every subscription and clears both maps.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;
using VelveNo.WindowsApp.Core.Features.GameSession.Application.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.GameSession.Models;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Application;

// GameSessionQuery implementation with event subscription and runtime resources
public sealed class InMemoryGameSessionQuery : IGameSessionQuery, IAsyncDisposable
{
    private readonly ILogger<InMemoryGameSessionQuery> _log;
    private readonly IDisposable _sStarted;
    private readonly IDisposable _sBound;
    private readonly IDisposable _sEnded;
    private readonly IDisposable _sFailed;
    private readonly IDisposable _sRuntimeBound;
    private readonly IDisposable _sRuntimeUnbound;
    /// <summary>
    /// Holds each session from its start event until its end or failure event.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, GameSessionInfo> _active = new();
    // Runtime resources by session
    private readonly ConcurrentDictionary<Guid, (IFrameBus FrameBus, ISessionClock Clock, IWgcCaptureManager? WgcManager, ICaptureCountersSource? CaptureCounters)> _runtime = new();

    /// <summary>
    /// Subscriptions are made here, so events published before this object exists are never seen.
    /// </summary>
    public InMemoryGameSessionQuery(IEventBus bus, ILogger<InMemoryGameSessionQuery> log)
    {
        _log = log;
        _sStarted = bus.Subscribe<GameSessionStarted>(OnStartedAsync);
        _sBound   = bus.Subscribe<GameWindowBound>(OnBoundAsync);
        _sEnded   = bus.Subscribe<GameSessionEnded>(OnEndedAsync);
        _sFailed  = bus.Subscribe<GameSessionFailed>(OnFailedAsync);
        _sRuntimeBound = bus.Subscribe<GameSessionRuntimeBound>(OnRuntimeBoundAsync);
        _sRuntimeUnbound = bus.Subscribe<GameSessionRuntimeUnbound>(OnRuntimeUnboundAsync);
    }

    /// <summary>
    /// Returns null when no session is active; sessions with equal StartedAt come out in dictionary
    /// enumeration order, which is not defined.
    /// </summary>
    public GameSessionInfo? GetCurrent()
    {
        // "Current" = most recently started, non-ended session
        return _active.Values
            .OrderByDescending(s => s.StartedAt)
            .FirstOrDefault();
    }

    // Session context with runtime resources
    public ValueTask<GameSessionContext?> GetCurrentContextAsync(CancellationToken ct = default)
    {
        var session = GetCurrent();
        if (session is null)
            return ValueTask.FromResult<GameSessionContext?>(null);

        // A started session may not be runtime-bound yet, or may already be unbound; in both cases
        // null is returned rather than a partial context.
        if (_runtime.TryGetValue(session.SessionId, out var runtime))
        {
            var context = new GameSessionContext(
                new GameSessionId(session.SessionId),
                runtime.FrameBus,
                runtime.Clock,
                session.GameName,
                session.ProcessId,
                runtime.WgcManager,
                session.Mode,
                runtime.CaptureCounters
            );
            return ValueTask.FromResult<GameSessionContext?>(context);
        }

        _log.LogDebug("Runtime context not yet available for session {SessionId}", session.SessionId);
        return ValueTask.FromResult<GameSessionContext?>(null);
    }

    private Task OnStartedAsync(GameSessionStarted e, CancellationToken _)
    {
        var info = new GameSessionInfo(
            SessionId: e.SessionId,
            GameName: e.GameName,
            ProcessId: e.ProcessId,
            WindowHandle: e.WindowHandle,
            IsFullscreen: false,
            StartedAt: e.StartedAt,
            Mode: e.Mode
        );
        // The indexer overwrites, so a repeated start event for the same id resets the window
        // handle and fullscreen flag to the start values.
        _active[e.SessionId] = info;
        return Task.CompletedTask;
    }

    private Task OnBoundAsync(GameWindowBound e, CancellationToken _)
    {
        // Only sessions already in _active are updated; a bind for an unknown id is logged and
        // discarded, not stored for later.
        if (_active.TryGetValue(e.SessionId, out var existing))
            _active[e.SessionId] = existing with
            {
                WindowHandle = e.WindowHandle,
                IsFullscreen = e.IsFullscreen
            };
        else
            _log.LogDebug("WindowBound for unknown session {SessionId}", e.SessionId);
        return Task.CompletedTask;
    }

    // Handle runtime bound event
    private Task OnRuntimeBoundAsync(GameSessionRuntimeBound e, CancellationToken _)
    {
        // This check only chooses the log level; a second bind still replaces all four resources
        // with the new ones.
        var isFirstBinding = !_runtime.ContainsKey(e.SessionId);
        _runtime[e.SessionId] = (e.FrameBus, e.Clock, e.WgcManager, e.CaptureCounters);

        if (isFirstBinding)
        {
            _log.LogInformation("Runtime bound for session {SessionId}", e.SessionId);
        }
        else
        {
            _log.LogDebug("Runtime re-bound for session {SessionId} (idempotent)", e.SessionId);
        }
        return Task.CompletedTask;
    }

    // Handle runtime unbound event
    private Task OnRuntimeUnboundAsync(GameSessionRuntimeUnbound e, CancellationToken ct)
    {
        // The session stays in _active, so GetCurrent still returns it while
        // GetCurrentContextAsync returns null until a new bind.
        if (_runtime.TryRemove(e.SessionId, out _))
        {
            _log.LogInformation("Runtime unbound for session {SessionId}", e.SessionId);
        }
        else
        {
            _log.LogDebug("Runtime unbind for unknown session {SessionId} (already removed)", e.SessionId);
        }
        return Task.CompletedTask;
    }

    private Task OnEndedAsync(GameSessionEnded e, CancellationToken ct)
    {
        // TryRemove on both maps makes a repeated or unknown end event a harmless no-op.
        _active.TryRemove(e.SessionId, out _);
        _runtime.TryRemove(e.SessionId, out _);
        _log.LogInformation("Session ended {SessionId} - removed from query cache", e.SessionId);
        return Task.CompletedTask;
    }

    private Task OnFailedAsync(GameSessionFailed e, CancellationToken ct)
    {
        // Same cleanup as an ended session, but without a log entry.
        _active.TryRemove(e.SessionId, out _);
        _runtime.TryRemove(e.SessionId, out _);
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _sStarted.Dispose();
        _sBound.Dispose();
        _sEnded.Dispose();
        _sFailed.Dispose();
        _sRuntimeBound.Dispose();
        _sRuntimeUnbound.Dispose();
        // The runtime resources are only dropped from the maps here, not disposed.
        _active.Clear();
        _runtime.Clear();
        return ValueTask.CompletedTask;
    }
}
