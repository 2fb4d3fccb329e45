using VelveNo.WindowsApp.Core.Features.Capture.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Domain.Identity;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;

/// <summary>
/// Detects game matches from a live frame bus and writes provider-agnostic user metrics/outcomes
/// into the native policy-store pool.
/// </summary>
public interface IMatchDetector : IDisposable
{
    /// <summary>
    /// Starts detection; reads frames from the FrameBus until cancellation or RecordingStop.
    /// </summary>
    Task StartAsync(GameSessionId sessionId, string gameId, IFrameBus frameBus, CancellationToken cancellationToken);

    /// <summary>
    /// Takes no token, so callers that need a deadline must bound the wait themselves.
    /// </summary>
    Task StopAsync();
}
