using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Auth.Application
{
    /// <summary>
    /// Orchestrates authentication flow using the IAuthenticationProvider abstraction.
    /// </summary>
    public class AuthenticationOrchestrator
    {
        private readonly IAuthenticationProvider _authProvider;
        private readonly ITokenRepository _tokenRepository;
        private readonly IAgentGate _agentGate;
        private readonly IEventBus _eventBus;
        private readonly IClock _clock;
        private readonly ILogger<AuthenticationOrchestrator> _logger;

        /// <summary>
        /// Null until a login, refresh or provider status change succeeds; a degraded status leaves
        /// it as is, and only LogoutAsync or a failed sign-out status clears it.
        /// </summary>
        private AuthenticatedUser? _currentUser;

        public AuthenticationOrchestrator(
            IAuthenticationProvider authProvider,
            ITokenRepository tokenRepository,
            IAgentGate agentGate,
            IEventBus eventBus,
            IClock clock,
            ILogger<AuthenticationOrchestrator> logger)
        {
            // Each dependency is checked here so that a missing registration fails at construction
            // rather than at the first sign-in.
            _authProvider = authProvider ?? throw new ArgumentNullException(nameof(authProvider));
            _tokenRepository = tokenRepository ?? throw new ArgumentNullException(nameof(tokenRepository));
            _agentGate = agentGate ?? throw new ArgumentNullException(nameof(agentGate));
            _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // Subscribe to authentication status changes
            _authProvider.AuthenticationStatusChanged += OnAuthenticationStatusChanged;
        }

        /// <summary>
        /// Initiates interactive login and acquires tokens.
        /// </summary>
        public async Task<Result<AuthenticatedUser>> LoginAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Starting interactive login");

            var loginResult = await _authProvider.LoginInteractiveAsync(cancellationToken);
            if (loginResult.IsFailure) {
                _logger.LogError("Login failed: {Error}", loginResult.Error);
                return Result.Failure<AuthenticatedUser>(loginResult.Error);
            }

            // Tokens are stored, the gate is opened and the event is published before the caller
            // gets the user back.
            await HandleSuccessfulAuthentication(loginResult.Value);
            return Result.Success(loginResult.Value);
        }

        /// <summary>
        /// Acquires a fresh access token using the current user's refresh token.
        /// </summary>
        public async Task<Result> RefreshTokenAsync(CancellationToken cancellationToken = default)
        {
            // Without a refresh token nothing is sent to the provider, so an offline or
            // never-signed-in state fails here straight away.
            var refreshToken = _currentUser?.RefreshToken;
            if (refreshToken == null)
            {
                return Result.Failure("No refresh token available");
            }

            _logger.LogInformation("Refreshing access token");

            var refreshResult = await _authProvider.RefreshTokenAsync(refreshToken, cancellationToken);
            if (refreshResult.IsFailure) {
                _logger.LogError("Token refresh failed: {Error}", refreshResult.Error);
                return Result.Failure(refreshResult.Error);
            }

            // A successful refresh goes through the full success path, so subscribers get a fresh
            // UserAuthenticatedEvent on every refresh.
            await HandleSuccessfulAuthentication(refreshResult.Value);

            return Result.Success();
        }

        /// <summary>
        /// Signs out the current user.
        /// </summary>
        public async Task<Result> LogoutAsync(CancellationToken cancellationToken = default)
        {
            // The sign-out event still fires here, with an empty user id, so listeners drop any
            // offline session state.
            if (_currentUser == null) {
                // No online user: close the gate and announce the sign-out without
                // touching the provider or the token store.
                _logger.LogInformation("Sign-out with no online user - ending any offline session");
                UpdateGateAuthStatus(false);
                await _eventBus.PublishAsync(new UserLoggedOutEvent(string.Empty, DateTime.UtcNow), cancellationToken);
                return Result.Success();
            }

            _logger.LogInformation("Logging out user {UserId}", _currentUser.UserId);

            // Store user ID before clearing for event
            var userId = _currentUser.UserId;
            
            // Clear local state
            _currentUser = null;
            // _currentUser is cleared before the store, the provider and the gate are touched, so
            // the gate update below sends a null user id and token.
            await _tokenRepository.ClearUserAsync(cancellationToken);

            // Sign out from provider
            await _authProvider.LogoutAsync(cancellationToken);

            // Update gate
            UpdateGateAuthStatus(false);

            // Publish event
            await _eventBus.PublishAsync(new UserLoggedOutEvent(userId, DateTime.UtcNow), cancellationToken);

            _logger.LogInformation("User logged out successfully");
            return Result.Success();
        }

        /// <summary>
        /// Gets the current access token, refreshing if needed.
        /// </summary>
        public async Task<Result<string>> GetAccessTokenAsync(CancellationToken cancellationToken = default)
        {
            // Check if we have a current user
            var user = _currentUser;
            if (user == null) {
                return Result.Failure<string>("User not authenticated");
            }

            // Check if token needs refresh (within 2 minutes of expiry)
            if (user.ShouldRefreshToken(_clock, 120)) {
                // This is the same refresh that RefreshTokenAsync performs, so on success
                // _currentUser already holds the new token when it is read again below.
                var refreshResult = await RefreshTokenAsync(cancellationToken);
                user = _currentUser;
                if (user == null) {
                    return Result.Failure<string>("User not authenticated");
                }
                if (refreshResult.IsFailure) {
                    // If refresh fails but token is still valid, return it
                    if (!user.IsTokenExpired(_clock))
                        return Result.Success(user.AccessToken.Value);

                    // The refresh failed and the token has expired, so no token is returned and
                    // the caller has to sign in again.
                    return Result.Failure<string>("Token expired and refresh failed");
                }
            }

            return Result.Success(user.AccessToken.Value);
        }

        /// <summary>
        /// Gets the current authenticated user.
        /// </summary>
        public AuthenticatedUser? GetCurrentUser()
        {
            return _currentUser;
        }

        /// <summary>
        /// Handles successful authentication.
        /// Stores tokens and publishes UserAuthenticatedEvent with API data.
        /// </summary>
        private async Task HandleSuccessfulAuthentication(AuthenticatedUser user, AuthenticationStatusChangedEventArgs? eventArgs = null)
        {
            // This is set before the gate update, because UpdateGateAuthStatus reads the user id
            // and token from _currentUser.
            _currentUser = user;

            // Store tokens
            await _tokenRepository.StoreUserAsync(user);
            
            // Update gate with authentication status
            UpdateGateAuthStatus(true);

            // Publish event with API user data
            await PublishUserAuthenticatedEvent(user, eventArgs);

            _logger.LogInformation("User {UserId} authenticated successfully", user.UserId);
        }

        /// <summary>
        /// Updates the agent gate with current authentication status and access token.
        /// </summary>
        private void UpdateGateAuthStatus(bool isAuthenticated)
        {
            // When closing the gate after a logout, _currentUser is already null, so both the user
            // id and the token are sent as null.
            _agentGate.SetAuthStatus(
                isAuthenticated: isAuthenticated,
                userId: _currentUser?.UserId,
                token: _currentUser?.AccessToken?.Value);
        }

        /// <summary>
        /// Publishes UserAuthenticatedEvent with API user data from authentication event args.
        /// </summary>
        private async Task PublishUserAuthenticatedEvent(
            AuthenticatedUser user,
            AuthenticationStatusChangedEventArgs? eventArgs = null,
            bool hasValidAccessToken = true)
        {
            // When no event args are given (interactive login or refresh), every Api* field is
            // null. HomeAccountId is copied only when the access token is reported as valid.
            var evt = new UserAuthenticatedEvent(
                UserId: user.UserId,
                Username: user.Username,
                Email: user.Email,
                AuthenticatedAtUtc: user.AuthenticatedAtUtc,
                ApiUserGuid: eventArgs?.ApiUserGuid,
                ApiFirebaseUid: eventArgs?.ApiFirebaseUid,
                ApiUserName: eventArgs?.ApiUserName,
                ApiEmail: eventArgs?.ApiEmail,
                ApiDisplayName: eventArgs?.ApiDisplayName,
                HomeAccountId: hasValidAccessToken ? user.UserId : null,
                TenantId: null,
                HasValidAccessToken: hasValidAccessToken
            );

            await _eventBus.PublishAsync(evt);
        }

        /// <summary>
        /// Handles authentication status changes from the provider.
        /// Event handlers should not throw; failures are logged and contained.
        /// </summary>
        private void OnAuthenticationStatusChanged(object? sender, AuthenticationStatusChangedEventArgs e)
        {
            // The task is discarded on purpose. SafeVoid.Run wraps the async work so that the
            // provider's event handler does not have to await it.
            _ = SafeVoid.Run(
                () => OnAuthenticationStatusChangedCoreAsync(sender, e),
                _logger,
                nameof(OnAuthenticationStatusChanged));
        }

        private async Task OnAuthenticationStatusChangedCoreAsync(object? sender, AuthenticationStatusChangedEventArgs e)
        {
            try {
                // A status only counts as signed in when it carries both a user id and an access
                // token. Anything else is treated as degraded or as a sign-out.
                if (e.IsAuthenticated && !string.IsNullOrEmpty(e.UserId) && !string.IsNullOrEmpty(e.AccessToken)) {
                    // Token refresh with the same user: keep username and email, take the new tokens
                    // and expiry from the event.
                    if (_currentUser != null && _currentUser.UserId == e.UserId) {
                        _logger.LogDebug("Token refresh for current user {UserId}, updating token only", e.UserId);
                        // The expiry fallback is one hour from now: for example, an event at 10:00
                        // with no expiry is treated as valid until 11:00.
                        _currentUser = AuthenticatedUser.Create(
                            e.UserId,
                            _currentUser.Username,
                            _currentUser.Email,
                            e.AccessToken,
                            e.RefreshToken,
                            e.ExpiresAtUtc ?? _clock.UtcNow.AddHours(1), // Fallback to 1 hour
                            _clock);
                        // Unlike HandleSuccessfulAuthentication, this branch publishes no
                        // UserAuthenticatedEvent, so UserChanged listeners are not told about a
                        // same-user token refresh.
                        UpdateGateAuthStatus(true);
                        await _tokenRepository.StoreUserAsync(_currentUser);
                    }
                    else {
                        // Create authenticated user with tokens
                        var user = AuthenticatedUser.Create(
                            e.UserId,
                            e.UserId, // UserId doubles as Username
                            string.Empty, // Email not in event args
                            e.AccessToken,
                            e.RefreshToken,
                            e.ExpiresAtUtc ?? _clock.UtcNow.AddHours(1), // Fallback to 1 hour if not provided
                            _clock);

                        // The event args are passed through so that the published event carries
                        // the Api* user data the provider supplied.
                        await HandleSuccessfulAuthentication(user, e);
                    }
                }
                else if (e.IsDegraded) {
                    // Transient failure: keep the cached session and tokens untouched (never LogoutAsync here)
                    // and only close the gate.
                    HandleDegradedAuthentication(e);
                }
                else {
                    // A non-authenticated status that is not degraded is treated as a full
                    // sign-out, including the token store and the provider.
                    await LogoutAsync();
                }
            }
            catch (Exception ex) {
                // This catch keeps provider status errors from escaping the event handler.
                _logger.LogError(ex, "Error handling authentication status change");
            }
        }

        /// <summary>
        /// A transient failure leaves the cached session in place; only the gate is closed.
        /// </summary>
        private void HandleDegradedAuthentication(AuthenticationStatusChangedEventArgs e)
        {
            _logger.LogInformation(
                "Authentication degraded for {UserId} (transient failure) - preserving cached session, keeping gate closed",
                e.UserId ?? "(unknown)");
            // Only the gate changes here. _currentUser and the stored tokens stay, so
            // GetAccessTokenAsync can still return the cached token.
            _agentGate.SetAuthStatus(false);
        }
    }
}
