using System.Collections.Concurrent;
using Windows.Graphics.DirectX.Direct3D11;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Shared;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc.Adapters;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Infrastructure.Interop;
using Vortice.Direct3D11;

namespace VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;

/// <summary>
/// Adapter that implements ICaptureFrameSource using WGC (Windows.Graphics.Capture API).
/// Wraps WgcCaptureManager and bridges frames into the frame bus for processing.
/// </summary>
public sealed class WgcFrameSource : ICaptureFrameSource, IAsyncDisposable,
    IHasFrameBus, IHasWgcManager, ICaptureFailureSource, IRetargetableCaptureSource,
    ICaptureTelemetrySource, ICaptureStallTarget, ICaptureCountersSource
{
    private readonly IWgcCaptureManager _captureManager;
    private int _processId;
    private string _gameName;
    private nint _hwnd;

    private readonly SemaphoreSlim _retargetLock = new(1, 1);
    private readonly ISessionClock _sessionClock;
    private readonly ILogger<WgcFrameSource> _logger;
    private readonly ILoggerFactory _loggerFactory;
    private readonly IFrameBus _frameBus;
    // The slot ring arrived frames are copied into; it keeps its own drop counters.
    private readonly OwnedFrameRing _frameRing;
    private long _framesDroppedNoSlotLogged;
    private CancellationTokenSource? _stopCts;
    private CaptureStallWatchdogOptions? _stallWatchdog;
    // The running watchdog, kept so StopAsync can wait for it to observe the stop
    // cancellation.
    private Task? _watchdogTask;

    // How many times to attempt a capture start before giving up.
    private const int StartAttempts = 3;

    // QPC calibration offset between the WGC arrival time and the session clock:
    //   offsetTicks = SessionClock.Ticks - HnsToQpc(wgc100ns), computed once on the first frame.
    // Only the frame-arrival path writes it; the lock guards the one-time initialisation.
    private long _calibrationOffsetTicks = long.MinValue;
    private readonly object _calibrationLock = new();

    private int _lastWidth;
    private int _lastHeight;

    // Client-area crop for a windowed game (the WGC capture covers the whole window,
    // title bar and borders included). Re-read at most every ClientBoxRefreshTicks or
    // when the frame size changes. A null box means full-frame.
    private long _clientBoxReadAt;
    private ClientBox? _clientBox;
    private int _clientBoxFrameWidth;
    private int _clientBoxFrameHeight;
    private static readonly long ClientBoxRefreshTicks = System.Diagnostics.Stopwatch.Frequency / 4; // 250 ms

    private long _frameIdCounter;
    // Exactly-one CaptureFailed publication across every concurrent detector (frame
    // processing, the manager's own failures, start/re-target, the watchdog). Reset on Start.
    private int _failureRaised;
    // Clock used by the stall watchdog; defaults to the system clock.
    private readonly IClock _clock;

    // Production passes Classify (the one shared read-only probe) and the wall clock; the
    // stall tests inject both so one simulated minute of zero progress costs no real time.
    private readonly Func<nint, int, CaptureWindowActivity> _windowActivity;

    public WgcFrameSource(
        IWgcCaptureManager captureManager,
        ISessionClock sessionClock,
        ILogger<WgcFrameSource> logger,
        ILoggerFactory loggerFactory,
        IFrameBus frameBus,
        OwnedFrameRing frameRing,
        nint hwnd,
        int processId,
        string gameName,
        CaptureStallWatchdogOptions? stallWatchdog = null,
        IClock? clock = null,
        Func<nint, int, CaptureWindowActivity>? windowActivity = null)
    {
        _captureManager = captureManager ?? throw new ArgumentNullException(nameof(captureManager));
        _sessionClock = sessionClock ?? throw new ArgumentNullException(nameof(sessionClock));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        _frameBus = frameBus ?? throw new ArgumentNullException(nameof(frameBus));
        _frameRing = frameRing ?? throw new ArgumentNullException(nameof(frameRing));
        _hwnd = hwnd;
        _processId = processId;
        _gameName = gameName;
        _calibrationOffsetTicks = long.MinValue;
        _stallWatchdog = stallWatchdog;
        _clock = clock ?? new SystemClock();
        _windowActivity = windowActivity ?? CaptureWindowProbe.Classify;
    }

    public event Action<CaptureFailure>? CaptureFailed;
    public event Action<CaptureTelemetry>? Telemetry;

    public IFrameBus FrameBus => _frameBus;
    
    public IWgcCaptureManager WgcManager => _captureManager;

    public async Task StartAsync(CancellationToken ct)
    {
        // A second start is ignored rather than restarting, because a non-null _stopCts means a
        // session is already running.
        if (_stopCts is not null)
        {
            _logger.LogWarning("WgcFrameSource already started for {GameName} (PID: {ProcessId})", _gameName, _processId);
            return;
        }
        _stopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Starting clears the flag, so the new session can report its own single failure.
        Interlocked.Exchange(ref _failureRaised, 0);

        // Subscribe before starting WGC (we may miss the first frame otherwise)
        _captureManager.FrameArrived += OnFrameArrived;
        _frameBus.RequiredFramesPerSecondChanged += OnRequiredFramesPerSecondChanged;
        // The current rate is pushed once at start; later changes arrive through the event.
        _captureManager.SetRequiredFramesPerSecond(_frameBus.RequiredFramesPerSecond);

        Exception? lastFailure;
        try
        {
            await _captureManager.EnsureDeviceAsync(_stopCts.Token).ConfigureAwait(false);

            (var started, lastFailure) = await StartOnWindowAsync(_hwnd, "Start", _stopCts.Token).ConfigureAwait(false);
            if (started)
            {
                _lastWidth = _captureManager.Width;
                _lastHeight = _captureManager.Height;
                var utc = _sessionClock.UtcAt(_sessionClock.Ticks);
                _logger.LogInformation(
                    "WgcFrameSource started for {GameName} (PID: {ProcessId}, Resolution: {Width}x{Height}) at {Timestamp}",
                    _gameName, _processId, _lastWidth, _lastHeight, utc);
                // The manager's failures are subscribed to only after a successful start; a
                // failure during the start attempts is reported once below instead.
                _captureManager.CaptureFailed += OnManagerCaptureFailed;
                StartStallWatchdog(_stopCts.Token);
                return;
            }
        }
        catch
        {
            // EnsureDeviceAsync / the start retries can throw before WGC reports a failure
            // (e.g. OperationCanceledException once Stop()/dispose cancels the token):
            // undo every subscription so the aborted source doesn't act on late WGC events.
            // No user-facing failure here; the rethrow keeps the recorder's teardown.
            AbandonStart();
            throw;
        }

        AbandonStart();
        // The failure is raised before AbandonStart has cleared _stopCts? No: AbandonStart runs
        // first, so listeners see a source that is already unsubscribed.
        var attemptsFailure = CaptureFailure.StartupTimeout(
            $"Failed to start WGC for {_gameName} after {StartAttempts} attempts",
            processId: _processId);
        RaiseCaptureFailed(attemptsFailure);
        throw new InvalidOperationException(attemptsFailure.Message, lastFailure);
    }

    /// <summary>
    /// Starts capturing the target window and waits for its first frame, up to
    /// <see cref="StartAttempts"/> times with a doubling back-off, stopping the capture
    /// between attempts and recreating the device after a device-lost error.
    /// </summary>
    private async Task<(bool Started, Exception? Error)> StartOnWindowAsync(nint window, string what, CancellationToken ct)
    {
        // The back-off between attempts is 100 ms, then 200 ms; no delay follows the last attempt,
        // so the worst case is three 5 s waits plus 300 ms.
        var delayMs = 100;
        Exception? lastTransientError = null;
        for (var attempt = 1; attempt <= StartAttempts; attempt++)
        {
            try
            {
                ct.ThrowIfCancellationRequested();
                _captureManager.StartCapture(window);
                if (!await _captureManager.WaitForFirstFrameAsync(TimeSpan.FromSeconds(5), ct).ConfigureAwait(false))
                {
                    // When the wait returned false because the token was cancelled, this throws
                    // cancellation instead of a timeout, so no retry takes place.
                    ct.ThrowIfCancellationRequested();
                    throw new TimeoutException($"{what}: first frame timed out");
                }
                return (true, null);
            }
            catch (Exception ex) when (IsTransientCaptureError(ex))
            {
                lastTransientError = ex;
                // Each failed attempt stops capture, so the next StartCapture starts from a
                // stopped manager.
                _captureManager.StopCapture();
                if (attempt == StartAttempts)
                {
                    break;
                }
                _logger.LogWarning(ex,
                    "{What} attempt {Attempt}/{Max} failed for {GameName}. Backing off {Delay}ms...",
                    what, attempt, StartAttempts, _gameName, delayMs);
                await Task.Delay(delayMs, ct).ConfigureAwait(false);
                delayMs *= 2;
                // The device is recreated only after the back-off, and only for device-removed or
                // device-reset errors.
                if (IsDeviceLostError(ex))
                {
                    await _captureManager.EnsureDeviceAsync(ct).ConfigureAwait(false);
                }
            }
        }
        return (false, lastTransientError);
    }

    /// <summary>
    /// Re-targets the running capture onto another window handle of the same game: the
    /// capture manager is stopped and capture is started on <paramref name="newHwnd"/>
    /// while the frame bus subscription and any recording continue. The new resolution is
    /// observed on the next frame via the manager's Width/Height, like a mid-session
    /// resolution change. Returns false on failure (capture could not start on the new
    /// window); the caller owns the fall-back.
    /// </summary>
    public async Task<bool> RetargetAsync(nint newHwnd, CancellationToken ct)
    {
        if (newHwnd == 0)
        {
            throw new ArgumentException("A window handle is required.", nameof(newHwnd));
        }

        // The lock is shared with stall restarts and StopAsync, so only one stop-then-start runs
        // on the manager at a time.
        await _retargetLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var stopCts = _stopCts;
            if (stopCts is null || stopCts.IsCancellationRequested)
            {
                _logger.LogDebug(
                    "Not re-targeting capture for {GameName} to 0x{Hwnd:X}: the source is not running",
                    _gameName, newHwnd.ToInt64());
                return false;
            }

            // Asking for the window that is already captured succeeds without touching the
            // capture.
            if (newHwnd == _hwnd)
            {
                return true;
            }

            _logger.LogInformation(
                "Re-targeting capture for {GameName} (PID: {ProcessId}) from window 0x{Old:X} to its new window 0x{New:X}; the session, its frame bus and any recording continue",
                _gameName, _processId, _hwnd.ToInt64(), newHwnd.ToInt64());

            _captureManager.StopCapture();
            // The handle is updated before the start attempt, so stall restarts and window probes
            // use the new window even if this start fails.
            _hwnd = newHwnd;

            // The linked token lets either the caller or a session stop abort the attempts.
            using var restartCts = CancellationTokenSource.CreateLinkedTokenSource(ct, stopCts.Token);
            var (started, lastFailure) = await StartOnWindowAsync(newHwnd, "Re-target", restartCts.Token).ConfigureAwait(false);
            if (started)
            {
                _logger.LogInformation(
                    "Capture re-targeted for {GameName} to window 0x{Hwnd:X} ({Width}x{Height})",
                    _gameName, newHwnd.ToInt64(), _captureManager.Width, _captureManager.Height);
                return true;
            }

            RaiseCaptureFailed(new CaptureFailure(
                $"Could not capture the new window 0x{newHwnd.ToInt64():X} of {_gameName} after {StartAttempts} attempts",
                CaptureFailureCause.StartupTimeout,
                lastFailure?.HResult,
                lastFailure,
                null,
                _processId,
                null,
                DateTimeOffset.UtcNow));
            return false;
        }
        catch (OperationCanceledException)
        {
            _captureManager.StopCapture();
            var stopCts = _stopCts;
            // A cancellation caused by the session stopping is not a failure; only a caller-side
            // cancellation of a live session is reported.
            if (stopCts is not null && !stopCts.IsCancellationRequested)
            {
                RaiseCaptureFailed(new CaptureFailure(
                    $"Re-targeting capture of {_gameName} to window 0x{newHwnd.ToInt64():X} was cancelled",
                    CaptureFailureCause.OperationCanceled,
                    null,
                    null,
                    null,
                    _processId,
                    null,
                    DateTimeOffset.UtcNow));
            }
            return false;
        }
        catch (Exception ex)
        {
            _captureManager.StopCapture();
            RaiseCaptureFailed(CaptureFailure.FromException(ex, processId: _processId, resolution: (_lastWidth, _lastHeight)));
            return false;
        }
        finally
        {
            _retargetLock.Release();
        }
    }

    // The per-session stall watchdog: owns the detection loop and reads and acts through
    // this instance's handles only. Started only when the host configured it.
    private void StartStallWatchdog(CancellationToken stopToken)
    {
        var options = _stallWatchdog;
        // When no options are configured, or they are disabled, no watchdog runs and _watchdogTask
        // stays null.
        if (options is null || !options.Enabled)
        {
            return;
        }
        var watchdog = new CaptureStallWatchdog(
            options, _clock, this, _loggerFactory.CreateLogger<CaptureStallWatchdog>(), _gameName);
        // CancellationToken.None ensures the task itself always starts, so its loop alone observes
        // the stop token and the task completes normally.
        _watchdogTask = Task.Run(
            () => watchdog.RunAsync(stopToken),
            CancellationToken.None);
    }

    // Observations: the capture manager's own probes and the ring's counters.
    CaptureStallSnapshot ICaptureStallTarget.Snapshot() => new(
        _captureManager.IsCapturing,
        _captureManager.LastFrameQpc,
        _frameRing.FramesCopied,
        _frameRing.FramesDroppedNoFreeSlot,
        _frameRing.FramesDroppedSizeMismatch);

    CaptureWindowActivity ICaptureStallTarget.WindowActivity() => _windowActivity(_hwnd, _processId);

    CaptureTelemetry ICaptureStallTarget.Describe(CaptureTelemetryKind kind, DateTimeOffset at)
    {
        var health = _captureManager.GetHealth();
        return new CaptureTelemetry(Guid.Empty, kind, _gameName, at)
        {
            Width = _captureManager.Width,
            Height = _captureManager.Height,
            FramesCaptured = health?.TotalFramesCaptured,
            RingFramesCopied = _frameRing.FramesCopied,
            RingDroppedNoFreeSlot = _frameRing.FramesDroppedNoFreeSlot,
            RingDroppedSizeMismatch = _frameRing.FramesDroppedSizeMismatch,
        };
    }

    void ICaptureStallTarget.Report(CaptureTelemetry telemetry)
    {
        try
        {
            Telemetry?.Invoke(telemetry);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "A capture telemetry handler threw for {GameName}", _gameName);
        }
    }

    void ICaptureStallTarget.FailCapture(string message)
    {
        var stopCts = _stopCts;
        // A stop that is under way or already finished turns watchdog verdicts into no-ops.
        if (stopCts is null || stopCts.IsCancellationRequested)
        {
            return;
        }
        RaiseCaptureFailed(new CaptureFailure(
            message,
            CaptureFailureCause.SourceDied,
            null,
            null,
            null,
            _processId,
            (_captureManager.Width, _captureManager.Height),
            DateTimeOffset.UtcNow));
    }

    // Serialized through the re-target lock: stop-then-start on this session's own
    // capture instance while the frame bus and any recording continue.
    async Task<CaptureRestartResult> ICaptureStallTarget.RestartAsync(CancellationToken ct)
    {
        await _retargetLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var stopCts = _stopCts;
            // A restart on a stopped or stopping session reports Stopped rather than Failed, so
            // the watchdog does not escalate.
            if (stopCts is null || stopCts.IsCancellationRequested)
            {
                return CaptureRestartResult.Stopped;
            }
            _logger.LogWarning(
                "Restarting capture of {GameName} (PID: {ProcessId}) on window 0x{Hwnd:X}: frames stopped; the session, its frame bus and any recording continue",
                _gameName, _processId, _hwnd.ToInt64());
            _captureManager.StopCapture();
            using var restartCts = CancellationTokenSource.CreateLinkedTokenSource(ct, stopCts.Token);
            var (started, lastFailure) = await StartOnWindowAsync(_hwnd, "Stall restart", restartCts.Token).ConfigureAwait(false);
            return started
                ? CaptureRestartResult.Ok
                : CaptureRestartResult.Failed(lastFailure?.Message ?? "no frame after the restart");
        }
        catch (OperationCanceledException)
        {
            _captureManager.StopCapture();
            return CaptureRestartResult.Stopped;
        }
        catch (Exception ex)
        {
            _captureManager.StopCapture();
            return CaptureRestartResult.Failed(ex.Message);
        }
        finally
        {
            _retargetLock.Release();
        }
    }

    // An abandoned (post-StopAsync) capture's late CaptureFailed must not be forwarded -
    // the same rule the arrival path applies to frames. A live session forwards the
    // event unchanged.
    private void OnManagerCaptureFailed(CaptureFailure failure)
    {
        var stopCts = _stopCts;
        if (stopCts is null || stopCts.IsCancellationRequested)
        {
            return;
        }
        RaiseCaptureFailed(failure);
    }

    // The single publication point for a capture failure: a burst of concurrent detections
    // must yield exactly one CaptureFailed. Reset by Start.
    private void RaiseCaptureFailed(CaptureFailure failure)
    {
        // Exchange lets only the first caller through; every later failure is dropped until the
        // next StartAsync.
        if (Interlocked.Exchange(ref _failureRaised, 1) != 0)
        {
            return;
        }
        _logger.LogError(failure.Exception, "Capture failed for {GameName} (PID: {ProcessId}): {Cause} - {Message}",
            _gameName, _processId, failure.Cause, failure.Message);
        // Listeners run after the flag is set, so a listener that triggers another failure cannot
        // cause a second publication.
        CaptureFailed?.Invoke(failure);
    }

    // Undoes StartAsync's subscriptions after a start attempt ends in failure (or in
    // cancellation): StopCapture first, then the callbacks, then the linked CTS. Otherwise
    // an aborted source keeps handling events for WGC objects that no longer exist.
    private void AbandonStart()
    {
        try
        {
            _captureManager.StopCapture();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error stopping WGC capture after a failed start for {GameName}", _gameName);
        }

        _captureManager.FrameArrived -= OnFrameArrived;
        _captureManager.CaptureFailed -= OnManagerCaptureFailed;
        _frameBus.RequiredFramesPerSecondChanged -= OnRequiredFramesPerSecondChanged;

        // The token source is both cancelled and disposed here, and _stopCts is set to null so a
        // later StartAsync or StopAsync treats the source as stopped.
        _stopCts?.Cancel();
        _stopCts?.Dispose();
        _stopCts = null;
    }

    // Forwards the frame bus's required frame rate to the capture manager.
    private void OnRequiredFramesPerSecondChanged(int framesPerSecond)
    {
        _captureManager.SetRequiredFramesPerSecond(framesPerSecond);
    }

    /// <summary>
    /// Transient capture-start failures worth retrying: a Direct3D device-removed /
    /// device-reset error, an invalid-handle error, or a timeout waiting for the first
    /// frame. Anything else fails on the first attempt.
    /// </summary>
    private static bool IsTransientCaptureError(Exception ex)
    {
        // 0x80070006 is the invalid-handle HRESULT, which can occur while the target window is
        // being recreated.
        var hr = ex.HResult;
        return IsDeviceLostError(ex)
               || hr == unchecked((int)0x80070006) // E_HANDLE
               || ex is TimeoutException;
    }

    private static bool IsDeviceLostError(Exception ex)
    {
        const uint DXGI_ERROR_DEVICE_REMOVED = 0x887A0005;
        const uint DXGI_ERROR_DEVICE_RESET = 0x887A0007;
        var hr = ex.HResult;
        return hr == unchecked((int)DXGI_ERROR_DEVICE_REMOVED) || hr == unchecked((int)DXGI_ERROR_DEVICE_RESET);
    }

    public async Task StopAsync()
    {
        if (_stopCts is null)
        {
            _logger.LogDebug("WgcFrameSource already stopped for {GameName}", _gameName);
            return;
        }

        var utcStop = _sessionClock.UtcAt(_sessionClock.Ticks);
        _logger.LogInformation("Stopping WgcFrameSource for {GameName} (PID: {ProcessId}) at {Timestamp}", _gameName, _processId, utcStop);

        // Cancelling first makes the frame, failure and watchdog paths ignore anything that
        // arrives from here on, and cuts short any start retry that is waiting on the token.
        var stopCts = _stopCts;
        stopCts.Cancel();
        _captureManager.StopCapture();
        // StopCapture runs a second time under the re-target lock: a re-target or stall restart
        // that held the lock when the token was cancelled may have started capture again after the
        // first StopCapture, and this call runs only once that operation has released the lock.
        await _retargetLock.WaitAsync().ConfigureAwait(false);
        try
        {
            _captureManager.StopCapture();
        }
        finally
        {
            _retargetLock.Release();
        }

        // Exchange takes the task out of the field, so a second stop (for example from
        // DisposeAsync) never waits on the same watchdog twice.
        var watchdogTask = Interlocked.Exchange(ref _watchdogTask, null);
        if (watchdogTask is not null)
        {
            try
            {
                // The wait is capped at 2 s, so a watchdog that ignores the token can delay stop
                // but cannot hang it.
                await watchdogTask.WaitAsync(TimeSpan.FromSeconds(2)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.LogWarning("The capture stall watchdog for {GameName} did not stop within 2 s", _gameName);
            }
        }

        // A short pause before unsubscribing, so frame callbacks already running can see the
        // cancelled token and return before the frame bus is completed.
        await Task.Delay(50).ConfigureAwait(false);

        _captureManager.FrameArrived -= OnFrameArrived;
        _captureManager.CaptureFailed -= OnManagerCaptureFailed;
        _frameBus.RequiredFramesPerSecondChanged -= OnRequiredFramesPerSecondChanged;

        // Complete the frame bus for this source so any bus consumers (recorder, detection) terminate
        // gracefully, draining for up to a second first.
        await _frameBus.CompleteAsync(waitForDrain: true, timeout: TimeSpan.FromSeconds(1)).ConfigureAwait(false);

        stopCts.Dispose();
        Interlocked.CompareExchange(ref _stopCts, null, stopCts);
    }

    private void OnFrameArrived(IDirect3DSurface frameSurface, long wgcTimestamp100ns)
    {
        // A cancelled token means StopAsync is under way, and a null one means the source was
        // never started or has already stopped; either way the frame is ignored.
        var stopCts = _stopCts;
        if (stopCts is not null && stopCts.IsCancellationRequested)
        {
            return;
        }
        var stop = _stopCts;
        if (stop is null)
        {
            return;
        }

        // The actual handling is routed through SafeVoid so an exception from the async core is
        // logged rather than escaping into the WGC callback thread.
        SafeVoid.Run(
            (Self: this, frameSurface, wgcTimestamp100ns),
            static state => state.Self.OnFrameArrivedCoreAsync(state.frameSurface, state.wgcTimestamp100ns),
            _logger,
            nameof(OnFrameArrived));
    }

    // Client-area box for the current frame size, re-read at most every
    // ClientBoxRefreshTicks (the game window can be resized or moved while a
    // recording runs). Frame consumers see client-local coordinates; the box only shifts
    // where those coordinates map on the captured surface.
    private ClientBox? CurrentClientBox(string gameName)
    {
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        // The cached box is reused only while the frame size is unchanged and it is less than a
        // quarter second old; a size change forces a re-read at once.
        if (_clientBoxFrameWidth == _lastWidth
            && _clientBoxFrameHeight == _lastHeight
            && now - _clientBoxReadAt < ClientBoxRefreshTicks)
        {
            return _clientBox;
        }

        var box = WindowClientArea.TryGetClientBox(_captureManager.TargetHwnd, _lastWidth, _lastHeight, out var measured)
            ? measured
            : (ClientBox?)null;

        // A log line is written only when the crop changes, not on every refresh.
        if (box != _clientBox)
        {
            if (box is { } b)
            {
                _logger.LogInformation(
                    "{GameName} is windowed: capturing its {W}x{H} client area at ({X},{Y}) of the {FW}x{FH} window frame (title bar and borders left out)",
                    gameName, b.Width, b.Height, b.X, b.Y, _lastWidth, _lastHeight);
            }
            else
            {
                _logger.LogInformation(
                    "{GameName}: capturing the whole {FW}x{FH} frame (no title bar or borders around the game)",
                    gameName, _lastWidth, _lastHeight);
            }
        }

        // The read time is stored even when no box was measured, so a window with no client area
        // is not probed on every frame.
        _clientBox = box;
        _clientBoxFrameWidth = _lastWidth;
        _clientBoxFrameHeight = _lastHeight;
        _clientBoxReadAt = now;

        return box;
    }

    private Task OnFrameArrivedCoreAsync(IDirect3DSurface frameSurface, long wgcTimestamp100ns)
    {
        try
        {
            // 1. Lazily compute the QPC calibration offset once (first frame) against the
            //    session clock.
            if (_calibrationOffsetTicks == long.MinValue)
            {
                lock (_calibrationLock)
                {
                    if (_calibrationOffsetTicks == long.MinValue)
                    {
                        var sessionQpc = _sessionClock.Ticks;
                        var wgcQpc = TimeUnits.HnsToQpc(wgcTimestamp100ns, _sessionClock.Frequency);
                        // offsetTicks = SessionQPC - WGC_QPC, such that
                        // wgcQpc + offsetTicks lies on the session clock's axis.
                        _calibrationOffsetTicks = sessionQpc - wgcQpc;
                        _logger.LogDebug("WGC calibrated: offsetTicks={Offset} (sessionQPC={Session}, wgcQPC={Wgc}, wgc100ns={Wgc100ns})",
                            _calibrationOffsetTicks, sessionQpc, wgcQpc, wgcTimestamp100ns);
                    }
                }
            }

            // 2. Map this frame's WGC HNS onto the session axis for the frame timestamp; the
            //    frame's CaptureQpc keeps the uncalibrated WGC QPC value.
            var wgcQpcNow = TimeUnits.HnsToQpc(wgcTimestamp100ns, _sessionClock.Frequency);
            // Example: if the session clock reads 1,000,000 ticks when the first frame's WGC time
            // converts to 400,000, the offset is 600,000, and a later frame at 410,000 maps to
            // 1,010,000 on the session axis.
            var captureQpc = wgcQpcNow + _calibrationOffsetTicks;
            var timestamp100ns = TimeUnits.QpcToHns(captureQpc, _sessionClock.Frequency);

            // 3. Handle resolution changes (update bookkeeping + log; the ring follows the new size on its own).
            if (_captureManager.Width != _lastWidth || _captureManager.Height != _lastHeight)
            {
                _lastWidth = _captureManager.Width;
                _lastHeight = _captureManager.Height;
                _logger.LogInformation("Resolution changed for {GameName}: {Width}x{Height}", _gameName, _lastWidth, _lastHeight);
            }

            // 4. Copy the arrived surface into a ring slot, synchronously within this callback.
            //    A failed copy publishes no frame.
            int slot;
            IDirect3DSurface sharedSurface;
            bool sourceHdr;
            using (var srcTexture = SurfaceInteropHelper.GetD3D11TextureFromDirect3DSurface(frameSurface))
            {
                // A half-float RGBA source is flagged as HDR so consumers know it needed tone
                // mapping.
                sourceHdr = srcTexture.Description.Format == Vortice.DXGI.Format.R16G16B16A16_Float;
                if (!_frameRing.TryCopy(
                    srcTexture, _lastWidth, _lastHeight, out slot, out sharedSurface, CurrentClientBox(_gameName)))
                {
                    // The first three drops are logged, and after that only every 300th, so a
                    // stalled consumer cannot flood the log. The counter never resets.
                    if (Interlocked.Increment(ref _framesDroppedNoSlotLogged) <= 3
                        || Interlocked.Read(ref _framesDroppedNoSlotLogged) % 300 == 0)
                    {
                        _logger.LogWarning(
                            "[frame-ring] Frame dropped before publish ({NoFreeSlot} for no free slot, {SizeMismatch} for a size mismatch, {HdrConvert} for a failed HDR tone map so far) - consumers are holding {Leased} of {Slots} ring slots",
                            _frameRing.FramesDroppedNoFreeSlot, _frameRing.FramesDroppedSizeMismatch, _frameRing.FramesDroppedHdrConvert, _frameRing.LeasedSlotCount, _frameRing.SlotCount);
                    }
                    return Task.CompletedTask;
                }
            }

            // 5. Create the CapturedFrame with a unique FrameId.
            var frameId = (ulong)Interlocked.Increment(ref _frameIdCounter);
            // The frame is sized from _clientBox, which CurrentClientBox refreshed during this
            // same TryCopy call, so the dimensions match the crop that was copied.
            var frame =
                new CapturedFrame
                {
                    // The frame is the client area only (no title bar or borders around a
                    // windowed game) - the dimensions follow the crop.
                    Surface = sharedSurface,
                    Width = _clientBox?.Width ?? _lastWidth,
                    Height = _clientBox?.Height ?? _lastHeight,
                    Timestamp100ns = timestamp100ns,
                    CaptureQpc = wgcQpcNow,
                    FrameId = frameId,
                    Slot = slot,
                    SourceHdr = sourceHdr
                };

            // 6. Publish to the frame bus
            _frameBus.TryPublish(frame);
        }
        catch (Exception ex)
        {
            // Only a lost device fails the capture; any other error drops just this frame.
            var detectedAt = _sessionClock.Ticks;
            _logger.LogError(ex, "Error processing frame for {GameName} (PID: {ProcessId}) at {Timestamp}",
                _gameName, _processId, _sessionClock.UtcAt(detectedAt));
            var failure = CaptureFailure.FromException(
                ex, processId: _processId, resolution: (_lastWidth, _lastHeight));
            if (failure.IsDeviceLost)
            {
                RaiseCaptureFailed(failure);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Copy/drop counters of the slot ring this source copies frames into.
    /// </summary>
    public (long FramesCopied, long FramesDroppedNoFreeSlot, int SlotCount) FrameRingStats
        => (_frameRing.FramesCopied, _frameRing.FramesDroppedNoFreeSlot, _frameRing.SlotCount);

    /// <summary>
    /// The capture manager's counters, with the live ring counters refreshed into the same snapshot.
    /// </summary>
    public CaptureCounters Snapshot()
    {
        var counters = _captureManager.SnapshotCounters();
        return counters with
        {
            RingFramesCopied = _frameRing.FramesCopied,
            RingDroppedNoFreeSlot = _frameRing.FramesDroppedNoFreeSlot
        };
    }

    public async ValueTask DisposeAsync()
    {
        // StopAsync returns early when the source is already stopped, so disposing after a stop is
        // harmless.
        await StopAsync();
        _captureManager?.Dispose();
        _frameRing.Dispose();
    }
}
