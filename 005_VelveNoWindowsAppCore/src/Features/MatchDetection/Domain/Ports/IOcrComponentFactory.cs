using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Factory for creating OCR consumer components with proper lifecycle and DI integration.
/// 
/// WHY: OCR consumer has multiple components that need coordination (sampler, pipeline,
/// aggregator, metrics). The factory centralizes creation logic and ensures proper DI
/// resolution without static Application.Current access.
/// </summary>
public interface IOcrComponentFactory
{
    /// <summary>
    /// Creates a frame sampler for FPS-based frame rate control.
    /// </summary>
    IFrameSampler CreateSampler(OcrConsumerOptions options);

    /// <summary>
    /// Creates the OCR pipeline for frame preprocessing and OCR engine invocation.
    /// </summary>
    IOcrPipeline CreatePipeline();

    /// <summary>
    /// Creates the OCR aggregator for per-frame result deduplication and aggregation.
    /// </summary>
    IOcrAggregator CreateAggregator(OcrConsumerOptions options);

    /// <summary>
    /// Creates the event inference service for pattern recognition across frames.
    /// </summary>
    IEventInference CreateInference();

    /// <summary>
    /// Creates the region planner for OCR scanning region management.
    /// </summary>
    IRegionPlanner CreateRegionPlanner();

    /// <summary>
    /// Releases all phase-scoped policy DI scopes created by this factory, dropping their
    /// strategy references. Called by OcrEventConsumer during teardown so a frozen phase
    /// strategy never keeps its detection pipeline alive after the consumer finishes.
    /// </summary>
    ValueTask ReleaseScopesAsync();
}
