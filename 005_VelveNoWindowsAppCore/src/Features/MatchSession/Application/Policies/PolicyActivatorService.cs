using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Features.MatchSession.Application.Policies;

/// <summary>
/// Hosted service that ensures match session policies are activated on application startup.
/// Policies are self-activating via DI constructor + event subscriptions, but this service
/// provides explicit startup/shutdown visibility and logging.
/// </summary>
public sealed class PolicyActivatorService : IHostedService
{
    private readonly RecordingFailurePolicy _recordingFailurePolicy;
    private readonly MatchLifecyclePolicy _matchLifecyclePolicy;
    private readonly ILogger<PolicyActivatorService> _logger;

    public PolicyActivatorService(
        RecordingFailurePolicy recordingFailurePolicy,
        MatchLifecyclePolicy matchLifecyclePolicy,
        ILogger<PolicyActivatorService> logger)
    {
        _recordingFailurePolicy = recordingFailurePolicy ?? throw new ArgumentNullException(nameof(recordingFailurePolicy));
        _matchLifecyclePolicy = matchLifecyclePolicy ?? throw new ArgumentNullException(nameof(matchLifecyclePolicy));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Activates all match session policies on startup.
    /// Logs initialization details for diagnostics.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Startup only logs; the policies subscribe in their own constructors, which DI runs when
        // building this service.
        try
        {
            _logger.LogInformation("Activating match session policies (event subscriptions established)");
            _logger.LogInformation("✅ RecordingFailurePolicy activated: {Type} - monitors encoder failures and degradation", _recordingFailurePolicy.GetType().Name);
            _logger.LogInformation("✅ MatchLifecyclePolicy activated: {Type} - triggers recording on match events", _matchLifecyclePolicy.GetType().Name);
            _logger.LogDebug("RecordingFailurePolicy subscribes to: EncoderFailed, EncoderDegraded");
            _logger.LogDebug("MatchLifecyclePolicy subscribes to: MatchStarted, MatchEnded");
            
            // Both paths return a completed task so a logging failure never stops host startup.
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Activation errors are logged and swallowed rather than failing the host.
            _logger.LogError(ex, "Failed to activate match session policies. Recording features may not work properly");
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Called on application shutdown. Policies are disposed by DI container.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Nothing is unsubscribed here; the policies' own DisposeAsync releases their
        // subscriptions.
        try
        {
            _logger.LogInformation("Deactivating match session policies");
            _logger.LogDebug("Policies will be disposed by DI container shutdown");
            
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Errors are swallowed so shutdown continues for the other hosted services.
            _logger.LogError(ex, "Error during policy deactivation");
            return Task.CompletedTask;
        }
    }
}
