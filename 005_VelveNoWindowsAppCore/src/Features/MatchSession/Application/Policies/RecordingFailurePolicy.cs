// ============================================================================
// RecordingFailurePolicy - error handling for recording failures
// ============================================================================

using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Recording.Application.Events;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application.Policies;

/// <summary>
/// Turns encoder failure and degradation events from the event bus into abort requests or health
/// warnings; it subscribes in the constructor and unsubscribes in DisposeAsync.
/// </summary>
public sealed class RecordingFailurePolicy : IAsyncDisposable
{
    private readonly IEventBus _eventBus;
    private readonly ILogger<RecordingFailurePolicy> _logger;
    private readonly IClock _clock;
    private readonly IDisposable _encoderFailedSub;
    private readonly IDisposable _encoderDegradedSub;
    /// <summary>
    /// Degradations counted since the last reset; it resets when the gap between two degradations
    /// exceeds _degradationResetWindow, or after an abort is requested.
    /// </summary>
    private int _degradationCount;
    /// <summary>
    /// Time of the latest degradation; it starts at the default value, so the first event finds the
    /// window already expired.
    /// </summary>
    private DateTimeOffset _lastDegradation;
    private readonly int _maxDegradationsBeforeAbort = 10;
    private readonly TimeSpan _degradationResetWindow = TimeSpan.FromMinutes(1);

    public RecordingFailurePolicy(IEventBus eventBus, ILogger<RecordingFailurePolicy> logger, IClock clock)
    {
        _eventBus = eventBus;
        _logger = logger;
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        
        // The two subscription handles are kept so DisposeAsync can release them.
        _encoderFailedSub = eventBus.Subscribe<RuntimeEncoderFailedEvent>(HandleEncoderFailedAsync);
        _encoderDegradedSub = eventBus.Subscribe<RuntimeEncoderDegradedEvent>(HandleEncoderDegradedAsync);
    }

    /// <summary>
    /// A failure is forwarded at once as an abort request tagged with the recording id, without
    /// touching the degradation count.
    /// </summary>
    private async Task HandleEncoderFailedAsync(RuntimeEncoderFailedEvent e, CancellationToken ct)
    {
        _logger.LogError("Encoder failed for recording {RecordingId} (match {MatchId}): {Error}",
            e.RecordingId, e.MatchId, e.Error);
        
        await _eventBus.PublishAsync(new RecordingAbortRequested(
            Code: "encoder_failed",
            Reason: e.Error
        ) { RecordingId = e.RecordingId }, ct);
    }

    private async Task HandleEncoderDegradedAsync(RuntimeEncoderDegradedEvent e, CancellationToken ct)
    {
        var now = _clock.UtcNow;
        
        // The window is measured from the previous degradation, not the first one, so events 30
        // seconds apart never reset the count and the tenth such event triggers an abort.
        if (now - _lastDegradation > _degradationResetWindow)
            _degradationCount = 0;
        
        _degradationCount++;
        _lastDegradation = now;
        
        _logger.LogWarning("Encoder degraded (count: {Count}): {Reason}", 
            _degradationCount, e.Reason);
        
        // With the limit at 10, events one through nine publish warnings carrying the running
        // count and the limit, and the tenth publishes the abort.
        if (_degradationCount >= _maxDegradationsBeforeAbort)
        {
            _logger.LogError("Too many encoder degradations, aborting recording");
            
            await _eventBus.PublishAsync(new RecordingAbortRequested(
                Code: "excessive_degradation",
                Reason: $"Encoder degraded {_degradationCount} times"
            ), ct);
            
            // After an abort, another ten degradations are needed before the next abort.
            _degradationCount = 0;
        }
        else
        {
            await _eventBus.PublishAsync(new RecordingHealthWarning(
                Type: "encoder_degraded",
                Message: e.Reason,
                CurrentCount: _degradationCount,
                MaxCount: _maxDegradationsBeforeAbort
            ), ct);
        }
    }

    public ValueTask DisposeAsync()
    {
        // Disposing both subscriptions stops further events from reaching the handlers.
        _encoderFailedSub.Dispose();
        _encoderDegradedSub.Dispose();
        return ValueTask.CompletedTask;
    }
}
