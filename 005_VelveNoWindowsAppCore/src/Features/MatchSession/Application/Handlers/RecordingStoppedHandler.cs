using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.MatchSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application.Handlers;

/// <summary>
/// Kicks off match finalization when a recording stops.
/// </summary>
/// <remarks>
/// Subscribes to the recording BC's <see cref="RecordingStoppedEvent"/> directly. A stop with a
/// playable file routes into the match finalization runner. A false start is journaled as an
/// aborted match. A stop that carried no file and was not a discard is journaled as a match with
/// no playable video; a discarded recording is logged and journaled as aborted.
/// </remarks>
public sealed class RecordingStoppedHandler : IEventSubscriber
{
    private readonly IEventBus _eventBus;
    private readonly IJournaledFinalizationRunner _runner;
    private readonly ILogger<RecordingStoppedHandler> _logger;
    private IDisposable? _subscription;

    /// <summary>
    /// Creates a new recording-stopped handler.
    /// </summary>
    /// <param name="eventBus">Bus to subscribe on.</param>
    /// <param name="runner">The durable finalization runner (journals the effect).</param>
    /// <param name="logger">Instance logger.</param>
    public RecordingStoppedHandler(
        IEventBus eventBus,
        IJournaledFinalizationRunner runner,
        ILogger<RecordingStoppedHandler> logger)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        _logger.LogInformation("[RecordingStoppedHandler] Handler instance created");
    }

    /// <inheritdoc />
    public void Subscribe()
    {
        _subscription = _eventBus.Subscribe<RecordingStoppedEvent>(OnRecordingStoppedAsync);
        _logger.LogInformation("[RecordingStoppedHandler] Subscribed to RecordingStoppedEvent");
    }

    private async Task OnRecordingStoppedAsync(RecordingStoppedEvent e, CancellationToken ct)
    {
        // False starts are checked before the path, so they are journaled as aborted even if the
        // event still carries a final path.
        if (e.Reason == StopReason.FalseStartDiscarded)
        {
            try
            {
                await _runner.RecordAbortedAsync(
                    e.MatchId.Value, e.SessionId.Value, e.RecordingId.Value, e.DiscardedPath,
                    "False start: detection aborted the match before it was active long enough to keep",
                    ct);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "[Finalization] Failed to journal the discarded false start {MatchId}",
                    e.MatchId);
            }
            return;
        }

        // A stop with no file: unless it was a discard, the runner still builds the match row so
        // the match is not lost, recording why there is no video.
        if (string.IsNullOrWhiteSpace(e.FinalPath))
        {
            // A null reason is not a discard, so it is journaled here as a match with no playable
            // video.
            if (e.Reason is not { } stopReason || !stopReason.Discards())
            {
                try
                {
                    await _runner.RecordNoPlayableVideoAsync(
                        BuildContext(e),
                        e.FailureReason ?? "the recording stopped without a video file",
                        ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "[Finalization] Failed to journal match {MatchId}, which has no playable video",
                        e.MatchId);
                }
                return;
            }

            _logger.LogInformation(
                "[Finalization] Recording {RecordingId} was discarded, skipping finalization for match {MatchId}",
                e.RecordingId, e.MatchId);
            // Repeats the discard test; a null reason is journaled above and must not be
            // journaled as aborted.
            if (e.Reason is { } discardReason && discardReason.Discards())
            {
                try
                {
                    await _runner.RecordAbortedAsync(
                        e.MatchId.Value, e.SessionId.Value, e.RecordingId.Value, e.DiscardedPath,
                        "Cancelled: the recording was discarded",
                        ct);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex,
                        "[Finalization] Failed to journal the discarded recording {RecordingId} (match {MatchId})",
                        e.RecordingId, e.MatchId);
                }
            }
            return;
        }

        _logger.LogInformation(
            "[Finalization] Recording stopped for {MatchId}, triggering finalization (RecordingId: {RecordingId})",
            e.MatchId, e.RecordingId);

        // The runner owns the whole match lifecycle; this handler only routes a recording stop
        // into it. A retryable failure also enqueues a retry.
        try
        {
            var context = BuildContext(e);

            var outcome = await _runner.RunAsync(context, ct);
            // Only a retryable failure queues a retry; other outcomes are only logged, and the
            // runner decides whether a retry is already active.
            if (outcome == FinalizationRunOutcome.RetryableFailure)
            {
                await _runner.EnqueueRetryIfNotActiveAsync(e.MatchId.Value, ct);
            }

            _logger.LogInformation(
                "[Finalization] Match finalization run completed for {MatchId}: {Outcome}",
                e.MatchId, outcome);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "[Finalization] Unexpected exception routing to the finalization runner for {MatchId}",
                e.MatchId);
        }
    }

    /// <summary>
    /// The stop event carries no input data path or video QPC, so both are passed as null and left
    /// for the runner to work out.
    /// </summary>
    private static FinalizationContext BuildContext(RecordingStoppedEvent e) => new(
        SessionId: e.SessionId,
        MatchId: e.MatchId,
        RecordingId: e.RecordingId,
        Duration: e.Duration,
        FinalPath: e.FinalPath,
        InputDataPath: null,
        RecordingSettingsJson: e.RecordingSettingsJson,
        StartTime: e.StartTime,
        VideoQpc: null,
        FactsAtStop: e.FactsAtStop);

    /// <inheritdoc />
    public void Dispose()
    {
        _subscription?.Dispose();
        _logger.LogDebug("RecordingStoppedHandler disposed");
    }
}
