using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Models;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Determines which frames to process based on FPS configuration and service load.
/// Implements EWMA-based load monitoring for adaptive backpressure handling.
/// </summary>
public interface IFrameSampler : IDisposable
{
    /// <summary>
    /// Gets the current detection phase being used for frame sampling.
    /// </summary>
    GamePhase CurrentPhase
    {
        // Reflects the most recent UpdatePhase call; the sampling interval is derived from it.
        get;
    }

    /// <summary>
    /// Gets the current sampling interval based on phase and load.
    /// </summary>
    TimeSpan CurrentSamplingInterval
    {
        // Can change with phase, configuration, options or load. For example, an interval of 200
        // ms corresponds to 5 FPS.
        get;
    }

    /// <summary>
    /// Gets the computed FPS for logging and observability.
    /// </summary>
    double LastComputedFps
    {
        // Logged as the inverse of the interval: 1 s / 250 ms gives 4.0.
        get;
    }

    /// <summary>
    /// Determines whether the current frame should be sampled for processing.
    /// FPS-based sampling; clock-skew aware.
    /// </summary>
    bool ShouldSampleFrame();

    /// <summary>
    /// Updates the detection phase for adaptive FPS adjustment.
    /// </summary>
    void UpdatePhase(GamePhase newPhase);

    /// <summary>
    /// Updates the sampling configuration.
    /// </summary>
    void UpdateConfiguration(ISamplingConfiguration configuration);

    /// <summary>
    /// Updates the consumer options.
    /// </summary>
    void UpdateOptions(OcrConsumerOptions options);

    /// <summary>
    /// Resets sampler state; clears backpressure markers and counters.
    /// </summary>
    void Reset();

    /// <summary>
    /// Per-frame backpressure/drop log hook.
    /// </summary>
    void LogFrameDropIfNeeded();

    /// <summary>
    /// Event raised when sustained slow processing is detected.
    /// </summary>
    event Action<SamplingDegradation>? OnDegradation;
}
