using VelveNo.WindowsApp.Core.Features.MatchDetection.Application;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Read-only access to operator document detection.targets.
/// </summary>
public interface ISamplingConfiguration
{
    /// <summary>
    /// Returns the EffectiveTarget interval for the phase, or null when unset.
    /// </summary>
    TimeSpan? GetInterval(GamePhase phase);
}

/// <summary>
/// Computes a sampling interval (FPS) for the current detection phase; swappable for testing.
/// </summary>
public interface ISamplingPolicy
{
    /// <summary>
    /// Returns the sampling interval for the given phase.
    /// </summary>
    TimeSpan GetSamplingInterval(GamePhase phase, ISamplingConfiguration configuration, OcrConsumerOptions options);
}
