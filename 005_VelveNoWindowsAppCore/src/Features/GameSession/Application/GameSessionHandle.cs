/*
 * Holds the runtime state of one game session (identity, bound window and process, clock, capture
 * source and cancellation source) and tears it down once. Callers mark it started, bind or
 * retarget its window, and may record a single failure reason. DisposeAsync then cancels the
 * token, stops and disposes capture, publishes an unbound event and, if the session was started,
 * an ended event. Completion finishes once disposal has run.
 */
using Microsoft.Extensions.Logging;

using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.GameSession.Application.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Application;

public sealed class GameSessionHandle : IAsyncDisposable
{
    private readonly IEventBus _eventBus;
    private readonly ILogger<GameSessionHandle> _logger;
    /// <summary>
    /// Set only inside DisposeAsync under _disposeLock. MarkFailed also checks it, so no failure is
    /// recorded after teardown began.
    /// </summary>
    private bool _disposed;
    private bool _started;

    // Idempotent-dispose guard: dispose may be reached from more than one
    // path; only the first call stops capture and publishes the events.
    private readonly SemaphoreSlim _disposeLock = new(1, 1);
    /// <summary>
    /// Awaiters of Completion resume asynchronously rather than inline on the thread running
    /// DisposeAsync's finally block.
    /// </summary>
    private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Written at most once via CompareExchange and read through Volatile.Read.
    /// </summary>
    private string? _failureReason;

    public GameSessionHandle(
        Guid sessionId,
        string gameName,
        int processId,
        IntPtr windowHandle,
        ISessionClock clock,
        ICaptureFrameSource capture,
        IEventBus eventBus,
        ILogger<GameSessionHandle> logger,
        CancellationTokenSource cts)
    {
        SessionId = sessionId;
        GameName = gameName;
        ProcessId = processId;
        WindowHandle = windowHandle;
        Clock = clock;
        Capture = capture;
        _eventBus = eventBus;
        _logger = logger;
        Cts = cts;
    }

    public Guid SessionId { get; }
    public string GameName { get; }
    public int ProcessId { get; private set; }
    public IntPtr WindowHandle { get; private set; }
    public ISessionClock Clock { get; }
    public ICaptureFrameSource Capture { get; }
    public CancellationTokenSource Cts { get; }

    public void MarkStarted() => _started = true;

    public Task Completion => _ended.Task;
    public string? FailureReason => Volatile.Read(ref _failureReason);

    /// <summary>
    /// The first reason wins. Calling "capture lost" then "device lost" returns true, then false,
    /// and FailureReason stays "capture lost". Returns false once disposal or cancellation has
    /// begun.
    /// </summary>
    public bool MarkFailed(string reason)
    {
        if (_disposed || Cts.IsCancellationRequested)
        {
            return false;
        }

        return Interlocked.CompareExchange(ref _failureReason, reason, null) is null;
    }

    /// <summary>
    /// Bind hwnd (and optional pid) onto a handle that was created with
    /// hwnd=Zero. Does nothing if a window is already bound.
    /// </summary>
    public void BindWindow(IntPtr hwnd, int? pid = null)
    {
        if (WindowHandle != IntPtr.Zero)
        {
            return;
        }
        WindowHandle = hwnd;
        // A null or zero pid leaves ProcessId unchanged while the window is still bound.
        if (pid.HasValue && pid.Value != 0)
        {
            ProcessId = pid.Value;
        }
    }

    /// <summary>
    /// Unlike BindWindow, this replaces an already bound window. Zero is ignored, so the handle
    /// never reverts to unbound.
    /// </summary>
    public void RetargetWindow(IntPtr hwnd)
    {
        if (hwnd != IntPtr.Zero)
        {
            WindowHandle = hwnd;
        }
    }

    public async ValueTask DisposeAsync()
    {
        await _disposeLock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Later callers wait on the lock, find the flag set and return. The finally block
            // still runs for them.
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            _logger.LogInformation(
                "Disposing game session {SessionId} ({GameName})",
                SessionId,
                GameName);

            // Cancelling first signals any work watching the token before capture is stopped.
            Cts.Cancel();

            // Each teardown step has its own try, so one failure is logged and the remaining steps
            // still run.
            try
            {
                await Capture.StopAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error stopping capture for session {SessionId}", SessionId);
            }

            try
            {
                await Capture.DisposeAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error disposing capture for session {SessionId}", SessionId);
            }

            try
            {
                // CancellationToken.None is used because Cts is already cancelled and would abort
                // the publish.
                await _eventBus.PublishAsync(
                    new GameSessionRuntimeUnbound(SessionId, Clock.UtcNow),
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish GameSessionRuntimeUnbound for {SessionId}", SessionId);
            }

            // The unbound event is always attempted, but GameSessionEnded only follows a
            // MarkStarted call.
            if (_started)
            {
                try
                {
                    await _eventBus.PublishAsync(
                        new GameSessionEnded(SessionId, Clock.UtcNow),
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Failed to publish GameSessionEnded for {SessionId}", SessionId);
                }
            }
        }
        finally
        {
            // Runs even if a step throws, so the lock is released and Completion finishes in every
            // case.
            Cts.Dispose();
            _disposeLock.Release();
            _ended.TrySetResult();
        }
    }
}
