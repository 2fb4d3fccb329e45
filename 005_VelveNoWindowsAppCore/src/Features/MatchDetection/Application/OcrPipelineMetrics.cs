namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Snapshot of the OCR pipeline counters kept by the metrics collector.
/// </summary>
public sealed record OcrPipelineMetrics(
    long FramesReceived,
    long FramesSampled,
    long FramesProcessed,
    long FramesDropped,
    IReadOnlyDictionary<string, long> DropsByReason,
    long OcrOperations,
    long OcrFailures,
    double AverageOcrMs,
    long Detections,
    long DetectionGroups,
    long EventsPublished,
    long PipelineErrors,
    string? LastError);
