using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Capture.Infrastructure.Wgc;
using VelveNo.WindowsApp.Core.Features.GameSession.Application.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Events;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Application.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Application;

/// <summary>
/// Default implementation of <see cref="IGameSessionOrchestrator"/>. Builds a
/// per-session <see cref="ISessionClock"/> via the factory.
/// </summary>
public sealed class GameSessionOrchestrator(
    IEventBus bus,
    ISessionClockFactory clockFactory,
    IClock systemClock,
    ICaptureFrameSourceFactory captureFactory,
    IAgentGate gate,
    GatePolicy gatePolicy,
    IAutoRecordGate autoRecordGate,
    ILogger<GameSessionOrchestrator> logger,
    ILoggerFactory loggerFactory) : IGameSessionOrchestrator
{
    /// <summary>
    /// Refusal-log gating: a refusal is noteworthy the first time a given game is refused for a
    /// given reason, and routine (debug) every time after that, since the caller retries on every
    /// poll while the condition holds. The first occurrence of each episode stays visible.
    /// Racy by design - diagnostics only.
    /// </summary>
    private string? _lastStartRefusal;

    /// <summary>
    /// Returns Information the first time a game/reason pair is seen in a row and Debug when the
    /// previous refusal had the same pair. A different game or reason in between makes the pair new
    /// again, so alternating refusals both log at Information.
    /// </summary>
    private LogLevel StartRefusalLevel(string gameName, string reason)
    {
        // The newline separator keeps pairs like ("a b", "c") and ("a", "b c") from producing the
        // same key.
        var key = gameName + "\n" + reason;
        // Exchange stores the new key and returns the old one in one atomic step, so two threads
        // refused for the same pair at the same moment can't both see themselves as first.
        return string.Equals(Interlocked.Exchange(ref _lastStartRefusal, key), key, StringComparison.Ordinal)
            ? LogLevel.Debug
            : LogLevel.Information;
    }

    /// <inheritdoc />
    public async Task<GameSessionHandle?> StartAsync(
        string gameName, nint hwnd, StartMode mode, CancellationToken ct)
    {
        // Refuse before any capture starts when the gate policy doesn't allow a new session.
        // The caller just won't get a session; it retries on its next poll.
        var now = systemClock.UtcNow;
        // The same timestamp is used for both gates and for RegisterSession further down, so every
        // check and the registration agree on one instant.
        if (!gatePolicy.CanStartNewSession(now, out var gateReason))
        {
            logger.Log(StartRefusalLevel(gameName, gateReason),
                "Cannot start session for {GameName}: {Reason}", gameName, gateReason);
            return null;
        }

        // Automatically created sessions are additionally checked against the auto-record
        // limits; manual starts bypass them.
        if (mode == StartMode.Automatic && !autoRecordGate.CanStartNewSession(now, out gateReason))
        {
            logger.Log(StartRefusalLevel(gameName, gateReason),
                "Automatic session start blocked for {GameName}: {Reason}", gameName, gateReason);
            return null;
        }

        // The per-title auto-record toggle only stops automatic starts; an already-running
        // session is not affected.
        if (mode == StartMode.Automatic && !autoRecordGate.IsTitleAutoRecordEnabled(gameName))
        {
            // The returned reason is reused as the refusal key, so repeated title-disabled
            // refusals log at Debug after the first one.
            gateReason = "capture disabled for this title";
            logger.Log(StartRefusalLevel(gameName, gateReason),
                "Automatic session start blocked for {GameName}: {Reason}", gameName, gateReason);
            return null;
        }

        // This start passed every precondition: the refusal episode ends, so the next refusal
        // logs at full level again.
        Volatile.Write(ref _lastStartRefusal, null);

        // A zero handle means no window is known yet. The session still starts with PID 0, and
        // capture waits for OnWindowBoundAsync.
        var processId = hwnd != nint.Zero
            ? Win32Helper.GetProcessIdFromHwnd(hwnd)
            : 0;

        var sessionId = Guid.NewGuid();
        logger.LogInformation(
            "Starting game session {SessionId} for {GameName} (PID={Pid}, HWND=0x{Hwnd:X})",
            sessionId, gameName, processId, hwnd.ToInt64());

        // Each session owns its own clock.
        var sessionClock = clockFactory.Create();

        // The capture is created even without a window, but it is started only further down when a
        // handle exists.
        var capture = captureFactory.Create(hwnd, processId, gameName, sessionClock);

        // Linked CTS wires the caller's ct to the handle lifetime — when the
        // caller is torn down, every in-flight session is cancelled too.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        var handle = new GameSessionHandle(
            sessionId, gameName, processId, hwnd,
            sessionClock, capture, bus, loggerFactory.CreateLogger<GameSessionHandle>(), cts);

        // Everything after this point is undone in the catch, which publishes GameSessionFailed,
        // unbinds runtime resources, unregisters the session and disposes the handle.
        try
        {
            if (hwnd != nint.Zero)
            {
                await capture.StartAsync(handle.Cts.Token).ConfigureAwait(false);

                // Publish capture resources so any consumer that needs the
                // per-session frame bus or WGC handle can pick them up.
                if (capture is IHasFrameBus hasFrameBus)
                {
                    var frameBus = hasFrameBus.FrameBus;
                    if (frameBus is not null)
                    {
                        IWgcCaptureManager? wgcManager = null;
                        if (capture is IHasWgcManager hasWgc)
                        {
                            wgcManager = hasWgc.WgcManager;
                            if (wgcManager is not null)
                            {
                                logger.LogDebug("WGC manager available for session {SessionId}", sessionId);
                            }
                        }

                        // Published before GameSessionStarted, so a subscriber that handles the
                        // start can already find the frame bus for this session id.
                        await bus.PublishAsync(
                            new GameSessionRuntimeBound(sessionId, frameBus, sessionClock, wgcManager, capture as ICaptureCountersSource),
                            CancellationToken.None).ConfigureAwait(false);
                        logger.LogInformation(
                            "Published GameSessionRuntimeBound for {SessionId} (GameName: {GameName}, PID: {ProcessId})",
                            sessionId, gameName, processId);
                    }
                    else
                    {
                        logger.LogWarning("Capture source has null FrameBus for {SessionId}", sessionId);
                    }
                }
                else
                {
                    logger.LogWarning("Capture source does not implement IHasFrameBus for {SessionId}", sessionId);
                }
            }

            await bus.PublishAsync(
                new GameSessionStarted(sessionId, gameName, processId, hwnd, sessionClock.UtcNow, mode),
                CancellationToken.None).ConfigureAwait(false);

            // Only after GameSessionStarted is on the bus may the capture fail the session.
            handle.MarkStarted();

            // Registered only after the start events are on the bus. An exception before this
            // point means the catch's UnregisterSession covers an id that was never registered.
            autoRecordGate.RegisterSession(sessionId, now);

            // Capture dies → the session ends. Unsubscribed when the session token is cancelled.
            if (capture is ICaptureFailureSource failing)
            {
                // The handler is attached after MarkStarted, so a failure raised during
                // capture.StartAsync reaches the catch block rather than OnCaptureLostAsync.
                Action<CaptureFailure> handler = failure =>
                {
                    // Off the capture callback thread: ending the session awaits further work.
                    Task.Run(() => OnCaptureLostAsync(handle, failure));
                };
                failing.CaptureFailed += handler;
                // Unsubscribing is tied to the session token. Once the handle is disposed, events
                // from the capture no longer reach this session.
                handle.Cts.Token.Register(() => failing.CaptureFailed -= handler);
            }

            // Forward the capture's telemetry onto the bus, stamped with this session's id.
            if (capture is ICaptureTelemetrySource reporting)
            {
                Action<CaptureTelemetry> onTelemetry = report =>
                {
                    // Off the capture callback thread.
                    Task.Run(() => PublishTelemetryAsync(report with { SessionId = sessionId }));
                };
                reporting.Telemetry += onTelemetry;
                handle.Cts.Token.Register(() => reporting.Telemetry -= onTelemetry);
            }

            if (hwnd != nint.Zero)
            {
                // In the deferred case (zero hwnd) this event is published later by
                // OnWindowBoundAsync instead.
                await bus.PublishAsync(
                    new GameWindowBound(sessionId, hwnd, false, systemClock.UtcNow),
                    CancellationToken.None).ConfigureAwait(false);
            }

            return handle;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to start game session for {GameName}", gameName);
            // Best-effort cleanup: publish a failed event then tear down.
            try
            {
                await bus.PublishAsync(
                    new GameSessionFailed(sessionId, ex.Message, systemClock.UtcNow, false, false),
                    CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception inner)
            { logger.LogWarning(inner, "Failed to publish GameSessionFailed for {SessionId}", sessionId); }
            // Tell listeners that may have bound capture resources that they're gone.
            if (capture is IHasFrameBus)
            {
                try
                {
                    await bus.PublishAsync(
                        new GameSessionRuntimeUnbound(sessionId, systemClock.UtcNow),
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception inner)
                { logger.LogWarning(inner, "Failed to publish GameSessionRuntimeUnbound for {SessionId}", sessionId); }
            }
            autoRecordGate.UnregisterSession(sessionId);
            // Disposing the handle also cancels and disposes the linked CTS, so the caller's token
            // stops referencing this session.
            await handle.DisposeAsync().ConfigureAwait(false);
            return null;
        }
    }

    /// <inheritdoc />
    public async Task OnWindowBoundAsync(GameSessionHandle handle, nint hwnd, bool isFullscreen)
    {
        // Only the first bind counts here; later window changes go through RetargetWindowAsync.
        if (handle.WindowHandle != nint.Zero)
            return;

        // The window is bound before capture starts, so a later call sees a non-zero WindowHandle
        // and returns early even if this start fails.
        var procId = Win32Helper.GetProcessIdFromHwnd(hwnd);
        handle.BindWindow(hwnd, procId);

        try
        {
            await handle.Capture.StartAsync(handle.Cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Failed to start capture after window bind");
            // Takes the same single-shot failure path as a capture lost at runtime, with both
            // flags false because nothing was lost mid-session.
            await OnCaptureFailedAsync(handle, ex.Message, false, false).ConfigureAwait(false);
            return;
        }

        await bus.PublishAsync(
            new GameWindowBound(handle.SessionId, hwnd, isFullscreen, systemClock.UtcNow),
            CancellationToken.None).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<bool> RetargetWindowAsync(
        GameSessionHandle handle, nint hwnd, bool isFullscreen, CancellationToken ct)
    {
        // A zero handle or the same window is treated as success, so callers don't log a pointless
        // retarget.
        if (hwnd == nint.Zero || handle.WindowHandle == hwnd)
            return true;

        if (handle.Capture is not IRetargetableCaptureSource retargetable)
        {
            logger.LogWarning(
                "Session {SessionId}'s capture cannot follow a new window (0x{Hwnd:X}); it keeps capturing 0x{Old:X}",
                handle.SessionId, hwnd.ToInt64(), handle.WindowHandle.ToInt64());
            return false;
        }

        // The session's own token is linked in too: a session that ends mid-retarget
        // aborts it.
        CancellationToken sessionToken;
        try
        {
            // Reading the token of a disposed CTS throws ObjectDisposedException. A session ended
            // concurrently is reported as a failed retarget.
            sessionToken = handle.Cts.Token;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }

        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, sessionToken);
        bool ok;
        try
        {
            ok = await retargetable.RetargetAsync(hwnd, linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation by either the caller or the session end gives false rather than
            // throwing, and the handle keeps the old window.
            return false;
        }
        if (!ok)
            return false;

        var oldHwnd = handle.WindowHandle;
        // The handle is updated only after the capture confirmed the switch, so WindowHandle
        // always names the window actually captured.
        handle.RetargetWindow(hwnd);
        logger.LogInformation(
            "Session {SessionId} ({GameName}) now captures window 0x{Hwnd:X} (was 0x{Old:X})",
            handle.SessionId, handle.GameName, hwnd.ToInt64(), oldHwnd.ToInt64());

        // Re-emit the bind so listeners follow the new window.
        await bus.PublishAsync(
            new GameWindowBound(handle.SessionId, hwnd, isFullscreen, systemClock.UtcNow),
            CancellationToken.None).ConfigureAwait(false);
        return true;
    }

    /// <inheritdoc />
    public async Task StopAsync(GameSessionHandle handle, string reason = "UserRequested", CancellationToken ct = default)
    {
        // No MarkFailed here, so a capture failure racing with a stop can still run
        // OnCaptureFailedAsync. The handle's dispose must tolerate a second call.
        logger.LogInformation("Stopping game session {SessionId}: {Reason}", handle.SessionId, reason);
        try
        {
            // The finally guarantees the handle is disposed even if unregistering throws.
            autoRecordGate.UnregisterSession(handle.SessionId);
        }
        finally
        {
            // The handle's dispose cancels capture + its child CTS. The outer ct
            // is not passed into DisposeAsync: teardown should be allowed to
            // complete even when the caller is already on a cancelled CTS.
            await handle.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public Task EndSessionAsync(GameSessionHandle handle, CancellationToken ct)
        => StopAsync(handle, reason: "SessionEnded", ct);

    /// <summary>
    /// Forward a <see cref="CaptureTelemetry"/> event onto the bus; failures are logged.
    /// </summary>
    private async Task PublishTelemetryAsync(CaptureTelemetry report)
    {
        try
        {
            await bus.PublishAsync(report, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Failed to publish capture telemetry {Kind} for {SessionId}",
                report.Kind, report.SessionId);
        }
    }

    /// <summary>
    /// The capture reported a failure: the session ends, carrying the cause and whether the
    /// GPU device was lost. Failures are logged and swallowed.
    /// </summary>
    private async Task OnCaptureLostAsync(GameSessionHandle handle, CaptureFailure failure)
    {
        try
        {
            // Device-lost causes other than reset and hung read as "removed". Other failures show
            // the cause enum name, e.g. "DeviceHung" never reaches the second form.
            var reason = failure.IsDeviceLost
                ? $"GPU device {failure.Cause switch
                    {
                        CaptureFailureCause.DeviceReset => "reset",
                        CaptureFailureCause.DeviceHung => "hung",
                        _ => "removed",
                    }} ({failure.Message})"
                : $"{failure.Cause} ({failure.Message})";
            await OnCaptureFailedAsync(handle, reason,
                captureLost: true, deviceLost: failure.IsDeviceLost).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Ending session {SessionId} after its capture failed threw", handle.SessionId);
        }
    }

    private async Task OnCaptureFailedAsync(GameSessionHandle handle, string reason, bool captureLost = false, bool deviceLost = false)
    {
        // MarkFailed lets only the first failure through, so a burst of failure events publishes
        // one GameSessionFailed and disposes once.
        if (!handle.MarkFailed(reason))
        {
            logger.LogDebug(
                "Capture failure for session {SessionId} ignored - already failed or ending: {Reason}",
                handle.SessionId, reason);
            return;
        }

        logger.LogError(
            "Capture failed for session {SessionId}: {Reason}; ending the session (its recording is stopped and finalized)",
            handle.SessionId, reason);

        // Not wrapped in try: if this publish throws, unbind, unregister and dispose are skipped,
        // and the exception reaches the caller's catch.
        await bus.PublishAsync(
            new GameSessionFailed(handle.SessionId, "Capture failed: " + reason, systemClock.UtcNow, captureLost, deviceLost),
            CancellationToken.None).ConfigureAwait(false);

        try
        {
            await bus.PublishAsync(
                new GameSessionRuntimeUnbound(handle.SessionId, systemClock.UtcNow),
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        { logger.LogWarning(ex, "Failed to publish GameSessionRuntimeUnbound for {SessionId}", handle.SessionId); }

        try
        {
            autoRecordGate.UnregisterSession(handle.SessionId);
        }
        finally
        {
            await handle.DisposeAsync().ConfigureAwait(false);
        }
    }

}
