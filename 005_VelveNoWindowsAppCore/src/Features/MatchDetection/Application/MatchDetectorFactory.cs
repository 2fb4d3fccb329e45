/*
 * Builds the detector for a session. Whatever the game id, it resolves the OCR frame consumer and
 * the session detection coordinator from the service provider, then wraps them with the window
 * handle in a new OcrMatchDetector.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.GameSession.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.MatchDetection.Infrastructure;

namespace VelveNo.WindowsApp.Core.Features.MatchDetection.Application;

/// <summary>
/// Factory for creating match detectors based on game type
/// </summary>
public sealed class MatchDetectorFactory : IMatchDetectorFactory
{
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<MatchDetectorFactory> _logger;

    public MatchDetectorFactory(
        IServiceProvider serviceProvider,
        ILogger<MatchDetectorFactory> logger)
    {
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    /// <summary>
    /// The game id only appears in log messages. Each call returns a new detector, while the
    /// lifetime of the two resolved services depends on how they are registered with the container.
    /// </summary>
    public IMatchDetector Create(string gameId, nint windowHandle)
    {
        // A single OCR-based detector serves every game.
        _logger.LogInformation("Creating match detector for game: {GameId}", gameId);

        _logger.LogInformation("Using OCR-based detection for {GameId}", gameId);
        var frameConsumer = _serviceProvider.GetRequiredService<OcrFrameConsumer>();
        var sessionDetectionCoordinator = _serviceProvider.GetRequiredService<SessionDetectionCoordinator>();
        return new OcrMatchDetector(
            _serviceProvider.GetRequiredService<ILogger<OcrMatchDetector>>(),
            frameConsumer,
            sessionDetectionCoordinator,
            windowHandle);
    }
}
