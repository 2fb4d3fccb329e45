/*
 * Exposes the orchestrator's current user to the rest of the app and turns bus events into a plain
 * .NET UserChanged event. It keeps no user state of its own. CurrentUser and token requests read
 * or delegate to AuthenticationOrchestrator, and the constructor's subscriptions raise UserChanged
 * whenever the orchestrator publishes a login, refresh or logout.
 */
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Shared.Application;

namespace VelveNo.WindowsApp.Core.Features.Auth.Application
{
    /// <summary>
    /// Centralized service for accessing the current authenticated user.
    /// </summary>
    public interface ICurrentUserService
    {
        AuthenticatedUser? CurrentUser { get; }
        bool IsAuthenticated { get; }
        Task<Result<string>> GetAccessTokenAsync(CancellationToken cancellationToken = default);
        event EventHandler<UserChangedEventArgs>? UserChanged;
    }

    /// <summary>
    /// Implementation of centralized current user service.
    /// </summary>
    public class CurrentUserService : ICurrentUserService
    {
        private readonly AuthenticationOrchestrator _authOrchestrator;
        private readonly IEventBus _eventBus;
        private readonly ILogger<CurrentUserService> _logger;

        public CurrentUserService(
            AuthenticationOrchestrator authOrchestrator,
            IEventBus eventBus,
            ILogger<CurrentUserService> logger)
        {
            _authOrchestrator = authOrchestrator ?? throw new ArgumentNullException(nameof(authOrchestrator));
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Subscribe to authentication events to auto-update state
            _eventBus.Subscribe<UserAuthenticatedEvent>(OnUserAuthenticated);
            _eventBus.Subscribe<UserLoggedOutEvent>(OnUserLoggedOut);
        }

        /// <summary>
        /// Read live on each access. An offline session has no online user, so it reports null here
        /// and IsAuthenticated is false.
        /// </summary>
        public AuthenticatedUser? CurrentUser => _authOrchestrator.GetCurrentUser();

        public bool IsAuthenticated => CurrentUser != null;

        public event EventHandler<UserChangedEventArgs>? UserChanged;

        /// <summary>
        /// Gets a fresh access token, refreshing if needed.
        /// </summary>
        public async Task<Result<string>> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            // Any refresh happens inside the orchestrator. A successful refresh publishes
            // UserAuthenticatedEvent, so UserChanged can fire before this call returns.
            return await _authOrchestrator.GetAccessTokenAsync(cancellationToken);
        }

        private Task OnUserAuthenticated(UserAuthenticatedEvent evt, CancellationToken cancellationToken)
        {
            _logger.LogInformation("User authenticated: {UserId}", evt.UserId);
            // The user comes from the orchestrator, not from the event.
            // HandleSuccessfulAuthentication sets the user before it publishes, so the args
            // already carry the new user.
            UserChanged?.Invoke(this, new UserChangedEventArgs(CurrentUser));
            return Task.CompletedTask;
        }

        private Task OnUserLoggedOut(UserLoggedOutEvent evt, CancellationToken cancellationToken)
        {
            _logger.LogInformation("User logged out: {UserId}", evt.UserId);
            // The user is always null, even when the event's UserId is empty after an
            // offline-session sign-out.
            UserChanged?.Invoke(this, new UserChangedEventArgs(null));
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Event args for user changed events.
    /// </summary>
    public class UserChangedEventArgs : EventArgs
    {
        public AuthenticatedUser? User { get; }
        public bool IsAuthenticated => User != null;

        public UserChangedEventArgs(AuthenticatedUser? user)
        {
            User = user;
        }
    }
}
