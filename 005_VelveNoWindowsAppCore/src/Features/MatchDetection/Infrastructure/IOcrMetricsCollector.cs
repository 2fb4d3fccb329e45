using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Metrics collector for OCR pipeline operations.
/// </summary>
public interface IOcrMetricsCollector
{
    /// <summary>
    /// Records a frame received event.
    /// </summary>
    void RecordFrameReceived();

    /// <summary>
    /// Records a frame processed event.
    /// </summary>
    void RecordFrameProcessed();

    /// <summary>
    /// Records a frame drop event.
    /// </summary>
    void RecordFrameDropped(string reason);

    /// <summary>
    /// Records a frame sampled event.
    /// </summary>
    void RecordFrameSampled();

    /// <summary>
    /// Records an OCR operation with latency and success status.
    /// </summary>
    void RecordOcrOperation(long durationMs, bool success);

    /// <summary>
    /// Records detection statistics.
    /// </summary>
    void RecordDetection(int detectionCount);

    /// <summary>
    /// Records a detection group created event.
    /// </summary>
    void RecordDetectionGroup();

    /// <summary>
    /// Records an event published event.
    /// </summary>
    void RecordEventPublished();

    /// <summary>
    /// Records an error event.
    /// </summary>
    void RecordPipelineError(Exception ex);

    /// <summary>
    /// Gets a snapshot of current metrics.
    /// </summary>
    OcrPipelineMetrics GetMetrics();

    /// <summary>
    /// Resets all metrics (useful for testing).
    /// </summary>
    void Reset();
}
