using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Connectivity.Domain;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.Auth.Application;

/// <summary>
/// Handles post-authentication actions when a user successfully logs in.
///
/// Responsibilities:
/// - Listen for UserAuthenticatedEvent published by ILoginUseCase
/// - Upgrade LocalOnly identity to Online identity
/// - Trigger connectivity probe after authentication to update connectivity state
/// - Any other post-login initialization
///
/// This handler ensures that connectivity probing only happens AFTER we have
/// established user identity (upgraded from LocalOnly to Online), preventing
/// race conditions where probes run before authentication completes.
/// </summary>
public sealed class UserAuthenticatedEventHandler : IStartupParticipant, IDisposable
{
    private readonly IEventBus _eventBus;
    private readonly IIdentityContext _identityContext;
    private readonly IConnectivityService _connectivityService;
    private readonly ICurrentUserService _currentUserService;
    private readonly IDatabaseGate _databaseGate;
    private readonly ILogger<UserAuthenticatedEventHandler> _logger;
    private readonly DatabaseReadyReplay<UserAuthenticatedEvent> _replayWhenDbReady;
    private IDisposable? _subscription;

    /// <summary>
    /// Canonical name used for DI registration and error messages.
    /// </summary>
    public string Name => "User Authenticated Handler";

    /// <summary>
    /// Consumers — subscribes to the event bus at the tail of startup, after the
    /// supporting services it needs are warm.
    /// </summary>
    public StartupStages Stage => StartupStages.Consumers;

    /// <summary>
    /// Zero places this handler with no explicit ordering among other Consumers participants.
    /// </summary>
    public int Priority => 0;

    public UserAuthenticatedEventHandler(
        IEventBus eventBus,
        IIdentityContext identityContext,
        IConnectivityService connectivityService,
        ICurrentUserService currentUserService,
        IDatabaseGate databaseGate,
        ILogger<UserAuthenticatedEventHandler> logger)
    {
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _identityContext = identityContext ?? throw new ArgumentNullException(nameof(identityContext));
        _connectivityService = connectivityService ?? throw new ArgumentNullException(nameof(connectivityService));
        _currentUserService = currentUserService ?? throw new ArgumentNullException(nameof(currentUserService));
        _databaseGate = databaseGate ?? throw new ArgumentNullException(nameof(databaseGate));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Settles the identity upgrade and the connectivity probe the moment the
        // database opens, instead of waiting for the next sign-in.
        _replayWhenDbReady = new DatabaseReadyReplay<UserAuthenticatedEvent>(
            _databaseGate,
            evt => OnUserAuthenticatedAsync(evt, CancellationToken.None),
            _logger);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribing before the startup reconcile means a sign-in published meanwhile is still
        // handled, so the upgrade may run twice for one user.
        _subscription = _eventBus.Subscribe<UserAuthenticatedEvent>(OnUserAuthenticatedAsync);
        _logger.LogInformation("UserAuthenticatedEventHandler started");

        // Reconcile stale identity if user is already authenticated on startup
        if (_currentUserService.IsAuthenticated && _currentUserService.CurrentUser != null)
        {
            _logger.LogInformation(
                "Reconciling already-authenticated user on startup: {UserId}",
                _currentUserService.CurrentUser.UserId);

            // Fields with no source value stay null rather than being fabricated
            // from the identity.
            var syntheticEvent = new UserAuthenticatedEvent(
                _currentUserService.CurrentUser.UserId,
                _currentUserService.CurrentUser.Username,
                _currentUserService.CurrentUser.Email,
                DateTimeOffset.UtcNow);

            // The reconcile runs off the startup thread so StartAsync returns at once; the
            // try/catch keeps a failure from surfacing as an unobserved task exception.
            _ = Task.Run(async () =>
            {
                try
                {
                    await OnUserAuthenticatedAsync(syntheticEvent, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to reconcile auth state on startup");
                }
            });
        }

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _subscription?.Dispose();
        // The replay also listens to the database gate, so it is disposed here to stop a deferred
        // event firing after shutdown.
        _replayWhenDbReady.Dispose();
        _logger.LogDebug("UserAuthenticatedEventHandler stopped");
        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _subscription?.Dispose();
        _replayWhenDbReady.Dispose();
    }

    private async Task OnUserAuthenticatedAsync(UserAuthenticatedEvent evt, CancellationToken ct)
    {
        try
        {
            _logger.LogInformation("Processing UserAuthenticatedEvent for {UserId}", evt.UserId);

            // Get user from CurrentUserService (stable singleton state set by LoginUseCase)
            // This avoids race conditions where identity context might have changed
            var user = _currentUserService.CurrentUser;
            // The user comes from the current-user service, not the event, so a stale event after
            // sign-out finds null and does nothing.
            if (user == null)
            {
                _logger.LogWarning("CurrentUser is null despite UserAuthenticatedEvent - may be stale event");
                return;
            }

            // The upgrade persists the online session into the encrypted database, so it is
            // deferred while the database is unavailable and lands when the database opens -
            // then the probe still runs against the settled session.
            if (_databaseGate.Snapshot.State != DatabaseGateState.Ready)
            {
                _logger.LogWarning("Skipping identity upgrade - database gate is {State} ({Category}); it runs when the database opens",
                    _databaseGate.Snapshot.State, _databaseGate.Snapshot.FailureCategory?.ToString() ?? "(none)");
                // Deferred events run through the replay with CancellationToken.None once the gate
                // turns Ready, so the upgrade and probe are not lost.
                _replayWhenDbReady.Defer(evt);
                return;
            }

            // Upgrade identity to Online for the current user
            await _identityContext.UpgradeToOnlineSessionAsync(user, ct);

            // Now that we have an established (Online) identity, trigger connectivity probe
            // This ensures probe only runs AFTER authentication completes
            _logger.LogDebug("Triggering connectivity probe after authentication");

            // The probe runs only after the upgrade succeeds; if the upgrade throws, the catch
            // below skips the probe too.
            await _connectivityService.ProbeAsync(ct);

            _logger.LogInformation(
                "Successfully processed authentication for user {UserId}",
                evt.UserId);
        }
        catch (Exception ex)
        {
            // Swallowed so a failing upgrade or probe never propagates back into the publisher of
            // the sign-in event.
            _logger.LogError(ex, "Failed to process UserAuthenticatedEvent for {UserId}", evt.UserId);
            // Don't throw - event handler failures shouldn't break authentication
        }
    }
}
