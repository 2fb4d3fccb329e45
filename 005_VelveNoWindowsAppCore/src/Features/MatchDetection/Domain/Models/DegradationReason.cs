namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;

/// <summary>
/// Reasons for sampling degradation events.
/// </summary>
public enum DegradationReason
{
    /// <summary>
    /// No explicit values: inserting a member shifts every later number, so append new reasons only
    /// at the end.
    /// </summary>
    SlowProcessing,

    // Ingestion / queue backpressure
    QueueBackpressure,

    OcrTimeout,

    // Error rate exceeded threshold
    HighErrorRate,

    // Memory pressure
    MemoryPressure,
}
