using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application.Handlers;

/// <summary>
/// Journals the in-progress match (its paths, its start, and the game/map/mode context) the
/// moment its recording actually starts.
/// </summary>
/// <remarks>
/// A start event that carries no temp or final path has nothing to journal and is only logged.
/// Otherwise the paths, side-car files, frame rate, settings, start time, game context and the
/// writing process's identity are handed to the finalization runner, together with the current
/// local user when a sync owner is available.
/// </remarks>
public sealed class RecordingStartedHandler : IEventSubscriber
{
    private readonly IEventBus _eventBus;
    private readonly IJournaledFinalizationRunner _runner;
    private readonly ISyncOwner? _syncOwner;
    private readonly ILogger<RecordingStartedHandler> _logger;
    private IDisposable? _subscription;

    /// <summary>
    /// Creates a new recording-started journaling handler.
    /// </summary>
    /// <param name="eventBus">Bus to subscribe on.</param>
    /// <param name="runner">The durable finalization runner (journals the effect).</param>
    /// <param name="logger">Instance logger.</param>
    /// <param name="syncOwner">
    /// Supplies the local user recorded with the row. Optional to keep direct construction working.
    /// </param>
    public RecordingStartedHandler(
        IEventBus eventBus,
        IJournaledFinalizationRunner runner,
        ILogger<RecordingStartedHandler> logger,
        ISyncOwner? syncOwner = null)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _syncOwner = syncOwner;
    }

    /// <inheritdoc />
    public void Subscribe()
    {
        // Calling this twice overwrites the first subscription without disposing it, so Dispose
        // would release only the second.
        _subscription = _eventBus.Subscribe<RecordingStartedEvent>(OnRecordingStartedAsync);
    }

    internal async Task OnRecordingStartedAsync(RecordingStartedEvent e, CancellationToken ct)
    {
        // Both paths are required: a start with only one of them is treated like a start with
        // none, logged as a warning and never journaled.
        if (string.IsNullOrWhiteSpace(e.TempPath) || string.IsNullOrWhiteSpace(e.FinalPath))
        {
            // Not an error: a start event that carries no path simply has nothing to journal here.
            _logger.LogWarning(
                "[Finalization] Recording {RecordingId} (match {MatchId}) started without its paths - not journaled at its start",
                e.RecordingId, e.MatchId);
            return;
        }

        try
        {
            // Without a sync owner the row is journaled with a null local user rather than
            // skipped.
            var owner = _syncOwner is null ? null : await _syncOwner.GetCurrentAsync(ct);
            var paths = new InProgressRecording(
                TempPath: e.TempPath!,
                FinalPath: e.FinalPath!,
                GameWavPath: e.Sidecars?.GameWavPath,
                MicWavPath: e.Sidecars?.MicWavPath,
                VoiceWavPath: e.Sidecars?.VoiceWavPath,
                ControllerPath: e.Sidecars?.ControllerPath,
                VideoMetadataPath: e.Sidecars?.VideoMetadataPath,
                Fps: e.Fps > 0 ? e.Fps : e.Options.Fps,
                RecordingSettingsJson: e.RecordingSettingsJson,
                StartedAt: e.StartedAt ?? e.Timestamp,
                Game: e.GameName,
                MapName: e.MapName,
                GameMode: e.GameMode,
                OwnerInstanceId: AgentProcessIdentity.InstanceId,
                OwnerProcessId: AgentProcessIdentity.ProcessId,
                OwnerProcessStartedAtUtc: AgentProcessIdentity.ProcessStartedAtUtc);

            // Only a cancellation caused by this token propagates; any other failure, including a
            // cancellation from elsewhere, is logged and swallowed so the bus keeps delivering
            // events.
            await _runner.RecordRecordingStartedAsync(
                e.MatchId.Value, e.SessionId.Value, e.RecordingId.Value,
                paths, owner?.LocalUserId, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown: the journal keeps whatever it already holds.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Finalization] Failed to journal the start of recording {RecordingId} (match {MatchId})",
                e.RecordingId, e.MatchId);
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        _subscription?.Dispose();
    }
}
