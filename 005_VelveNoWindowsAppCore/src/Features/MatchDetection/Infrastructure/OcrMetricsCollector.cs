/*
 * Collects OCR pipeline counts from many threads, using Interlocked operations on long fields and
 * a concurrent per-reason drop map. GetMetrics hands them out as an OcrPipelineMetrics snapshot,
 * and Reset puts every counter back to zero.
 */
using System.Collections.Concurrent;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

/// <summary>
/// Thread-safe in-memory counters for the OCR pipeline.
/// </summary>
public sealed class OcrMetricsCollector : IOcrMetricsCollector
{
    private long _framesReceived;
    private long _framesSampled;
    private long _framesProcessed;
    private long _framesDropped;
    private long _ocrOperations;
    private long _ocrFailures;
    /// <summary>
    /// Sum of all reported OCR durations, kept only to derive the average in GetMetrics.
    /// </summary>
    private long _ocrTotalMs;
    private long _detections;
    private long _detectionGroups;
    private long _eventsPublished;
    private long _pipelineErrors;
    /// <summary>
    /// Volatile so a reader on another thread sees the latest message; only the last error is kept.
    /// </summary>
    private volatile string? _lastError;
    private readonly ConcurrentDictionary<string, long> _dropsByReason = new(StringComparer.Ordinal);

    public void RecordFrameReceived() => Interlocked.Increment(ref _framesReceived);

    public void RecordFrameProcessed() => Interlocked.Increment(ref _framesProcessed);

    public void RecordFrameDropped(string reason)
    {
        Interlocked.Increment(ref _framesDropped);
        // Adds the reason with a count of 1 the first time and increments it after that; keys
        // compare by exact ordinal text.
        _dropsByReason.AddOrUpdate(reason, 1, (_, n) => n + 1);
    }

    public void RecordFrameSampled() => Interlocked.Increment(ref _framesSampled);

    public void RecordOcrOperation(long durationMs, bool success)
    {
        Interlocked.Increment(ref _ocrOperations);
        Interlocked.Add(ref _ocrTotalMs, durationMs);
        if (!success) Interlocked.Increment(ref _ocrFailures);
    }

    /// <summary>
    /// Adds the given count, so a frame with 0 detections leaves the total unchanged.
    /// </summary>
    public void RecordDetection(int detectionCount) => Interlocked.Add(ref _detections, detectionCount);

    public void RecordDetectionGroup() => Interlocked.Increment(ref _detectionGroups);

    public void RecordEventPublished() => Interlocked.Increment(ref _eventsPublished);

    public void RecordPipelineError(Exception ex)
    {
        Interlocked.Increment(ref _pipelineErrors);
        _lastError = $"{ex.GetType().Name}: {ex.Message}";
    }

    public OcrPipelineMetrics GetMetrics()
    {
        // Read once so the reported count and the average's divisor agree: 4 operations totalling
        // 100 ms give 25.0, and 0 operations give 0 rather than a division by zero.
        var operations = Interlocked.Read(ref _ocrOperations);
        // Counters are read one at a time, so a snapshot taken while recording goes on can combine
        // values from slightly different moments. The drop map is copied, so the caller's view
        // does not change afterwards.
        return new OcrPipelineMetrics(
            Interlocked.Read(ref _framesReceived),
            Interlocked.Read(ref _framesSampled),
            Interlocked.Read(ref _framesProcessed),
            Interlocked.Read(ref _framesDropped),
            new Dictionary<string, long>(_dropsByReason),
            operations,
            Interlocked.Read(ref _ocrFailures),
            operations > 0 ? (double)Interlocked.Read(ref _ocrTotalMs) / operations : 0,
            Interlocked.Read(ref _detections),
            Interlocked.Read(ref _detectionGroups),
            Interlocked.Read(ref _eventsPublished),
            Interlocked.Read(ref _pipelineErrors),
            _lastError);
    }

    public void Reset()
    {
        Interlocked.Exchange(ref _framesReceived, 0);
        Interlocked.Exchange(ref _framesSampled, 0);
        Interlocked.Exchange(ref _framesProcessed, 0);
        Interlocked.Exchange(ref _framesDropped, 0);
        Interlocked.Exchange(ref _ocrOperations, 0);
        Interlocked.Exchange(ref _ocrFailures, 0);
        Interlocked.Exchange(ref _ocrTotalMs, 0);
        Interlocked.Exchange(ref _detections, 0);
        Interlocked.Exchange(ref _detectionGroups, 0);
        Interlocked.Exchange(ref _eventsPublished, 0);
        Interlocked.Exchange(ref _pipelineErrors, 0);
        _dropsByReason.Clear();
        _lastError = null;
    }
}
