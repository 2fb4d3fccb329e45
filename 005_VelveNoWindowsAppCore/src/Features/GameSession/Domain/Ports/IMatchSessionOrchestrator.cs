using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;

/// <summary>
/// Drives the silent, log-only continuous-recording match loop end to end: Detect -> Instant-Replay gate
/// (RecorderLoop-owned when Instant Replay is enabled) -> deferred RecordingStartedEvent marker when the
/// gate is full or Instant Replay is off -> RecordingReadyEvent -> Hold/decide -> StopRequestedEvent ->
/// RecordingStoppedEvent -> FinalizeCommand, with no per-event toast or overlay side effects.
/// Replaces the deleted PromptGameExitedRecordingEventHandler + StartMatchFromPromptCommandHandler +
/// HandleReleaseOnExitHandler chain: exit is detected and the clip saved in the background, no ask.
///
/// This interface is the *manual-start entry point* over that same loop. The loop is always running;
/// <see cref="StartManualAsync"/> deliberately arms a pending auto-detected start that wins if it
/// follows soon after. Only a pending automatic start may remain armed after an abort; an overdue
/// manual arm never lingers.
/// </summary>
public interface IMatchSessionOrchestrator
{
    /// <summary>
    /// Loop entry point: subscribes this service's event handlers; called once, from the host's
    /// HostService, after IHostedService.StartAsync. The continuous-recording loop begins idle
    /// (Monitoring) and stays running across matches and sessions until StopAsync.
    /// </summary>
    Task StartAsync(CancellationToken ct = default);

    /// <summary>
    /// Manual (tray) start over the detection loop's conditioned path. Arms a pending manual intent while
    /// idle, then relies on the loop's ordinary (game, agent) entry. An Unrecorded session remains
    /// RecorderLoop-owned while this future waits by <see cref="AbortMachineAsync"/>. When the armed window
    /// opens, the loop's ordinary MatchStarted→save path recovers the permit if Instant Replay saved it
    /// first; the call resolves when PendingStartResolver settles either an auto-detected start or the
    /// manual deadline abort.
    /// </summary>
    Task<RecordingId?> StartManualAsync(CancellationToken ct = default);

    /// <summary>
    /// Ends the continuous-recording loop: drains detection in parallel with the stop+mux, then
    /// best-effort cancels anything still in flight, synthesizes a closing RecordingStoppedEvent for a
    /// recording that never reached its own, and calls NativeHost.StopCaptureAsync if still recording.
    /// Called from the host's HostService, via IHostedService.StopAsync, when the host shuts down.
    /// Never re-throws.
    /// </summary>
    Task StopAsync(CancellationToken ct = default);

    /// <summary>
    /// Ends the currently-recording session without producing a playable artifact, cancels any armed manual
    /// intent, and asks RecorderLoop to abort its current session. Idempotent and non-throw.
    /// </summary>
    Task AbortAsync(string reason, CancellationToken ct = default);

    /// <summary>
    /// Discards one durable "okay"-asked clip whose permit the game already consumed: destroys the artifact,
    /// emits a non-toasting MatchDiscardedEvent, and asks RecorderLoop to abort when its current session
    /// still owns that exact recording identity. Safe against a race with Save (one permit, one winner) and
    /// idempotent for a stale/duplicate ask. Returns whether a live, savable prompt was actually discarded.
    /// </summary>
    Task<bool> DiscardAsync(MatchId matchId, string reason, CancellationToken ct = default);

    /// <summary>
    /// Clears a tray-armed manual window if one remains armed waiting for detection, and immediately aborts
    /// only a pending *automatic* start. An overdue manual arm never lingers, including its capture-gate
    /// wait, and no device probe or recorder-session teardown is required. Synchronous and idempotent.
    /// Never publishes a tray-only InputRecordingFailedEvent, because the ask composer owns the status
    /// fault for its cancellation ack. Returns whether a pending automatic start was cleared.
    /// </summary>
    bool CancelPendingStart(string reason);
}
