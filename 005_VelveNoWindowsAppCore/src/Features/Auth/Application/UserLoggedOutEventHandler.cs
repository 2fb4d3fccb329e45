using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.Auth.Application;

/// <summary>
/// Handles post-logout cleanup when a user logs out.
///
/// Responsibilities:
/// - Listen for UserLoggedOutEvent published by ILogoutUseCase
/// - Downgrade identity back to LocalOnly
/// - Any other post-logout cleanup
/// 
/// Follows cross-feature communication via event bus pattern.
/// </summary>
public sealed class UserLoggedOutEventHandler : IStartupParticipant, IDisposable
{
    private readonly IEventBus _eventBus;
    private readonly IIdentityContext _identityContext;
    private readonly ILogger<UserLoggedOutEventHandler> _logger;
    private IDisposable? _subscription;

    /// <summary>
    /// Canonical name used for DI registration and error messages.
    /// </summary>
    public string Name => "User Logout Handler";

    /// <summary>
    /// Consumers — subscribes to the event bus at the tail of startup, after the
    /// supporting services it needs are warm.
    /// </summary>
    public StartupStages Stage => StartupStages.Consumers;

    public int Priority => 0;

    public UserLoggedOutEventHandler(
        IEventBus eventBus,
        IIdentityContext identityContext,
        ILogger<UserLoggedOutEventHandler> logger)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _identityContext = identityContext ?? throw new ArgumentNullException(nameof(identityContext));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // The subscription is held so StopAsync and Dispose can end it; both tolerate it never
        // having been set.
        _subscription = _eventBus.Subscribe<UserLoggedOutEvent>(OnUserLoggedOutAsync);
        _logger.LogInformation("UserLoggedOutEventHandler started");
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _subscription?.Dispose();
        _logger.LogDebug("UserLoggedOutEventHandler stopped");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Dispose after StopAsync is harmless because disposing the subscription twice is left to the
    /// event bus.
    /// </summary>
    public void Dispose() => _subscription?.Dispose();

    private async Task OnUserLoggedOutAsync(UserLoggedOutEvent evt, CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Processing UserLoggedOutEvent for {UserId}", evt.UserId);

            // Clearing the identity is the only step; no database or gate check runs here, unlike
            // the sign-in path.
            await _identityContext.ClearIdentityAsync(ct);

            _logger.LogInformation(
                "Successfully cleared identity for user {UserId}",
                evt.UserId);
        }
        catch (Exception ex)
        {
            // Logged and swallowed so a failed clear does not fail the sign-out that published the
            // event.
            _logger.LogError(ex, "Failed to process UserLoggedOutEvent for {UserId}", evt.UserId);
            // Don't throw - event handler failures shouldn't break logout
        }
    }
}
