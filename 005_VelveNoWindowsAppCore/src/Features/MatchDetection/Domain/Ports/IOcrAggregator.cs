using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Aggregates per-frame OCR detections into enriched results with deduplication, confidence
/// calculation, and filtering.
/// 
/// WHY: A single frame may produce multiple detections of the same element (e.g., K/D/A displayed in
/// multiple overlapping regions), and per-frame OCR has inherent uncertainty. Aggregation reduces
/// duplicate events and provides more reliable data for downstream consumers.
/// </summary>
public interface IOcrAggregator : IDisposable
{
    /// <summary>
    /// Adds a batch of detections from a single frame to the aggregator.
    /// </summary>
    void AddDetection(long timestampTicks, OcrDetectionResult result);

    /// <summary>
    /// Gets the current aggregated results without clearing the buffer.
    /// </summary>
    OcrTextResults GetAggregatedResults();

    /// <summary>
    /// Updates the aggregation options.
    /// </summary>
    void UpdateOptions(OcrConsumerOptions options);

    /// <summary>
    /// Clears all pending detections.
    /// </summary>
    void Clear();
}
