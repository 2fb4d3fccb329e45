using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using VelveNo.Core.Diagnostics;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;

namespace VelveNo.WindowsApp.Core.Features.Auth.Infrastructure
{
    /// <summary>
    /// Authentication provider for testing that relies on Electron to complete OIDC login.
    /// Receives auth status updates from Electron via gRPC and validates JWT tokens locally.
    /// </summary>
    public class GrpcAuthenticationProvider : IAuthenticationProvider, IAuthStatusHandler
    {
        private readonly System.IdentityModel.Tokens.Jwt.JwtSecurityTokenHandler _tokenHandler = new();
        private readonly ILogger<GrpcAuthenticationProvider> _logger;
        private readonly ITokenValidator _tokenValidator;
        private readonly IClock _clock;
        private readonly IAgentGate _agentGate;
        private readonly IConfiguration _configuration;
        private readonly IHttpClientFactory _httpClientFactory;
        private TaskCompletionSource<AuthenticatedUser>? _loginCompletionSource;

        // Track current authenticated user to detect token refreshes vs new logins
        private string? _currentAuthenticatedUid;

        // Registration verification throttling.
        // Concurrent checks for the same user share the in-flight task, and a not-registered
        // result is cached briefly, so bursts don't repeatedly call GET /users/me.
        private readonly object _registrationCheckLock = new object();
        private Task<UserRegistrationResult>? _registrationCheckInFlight;
        private string? _registrationCheckInFlightUserId;

        // Cache of the last not-registered result (a 404 with the not-registered problem) per user.
        // All other outcomes (Registered, TokenRejected, Degraded, Failed) are never cached so the
        // next auth change retries the check.
        private (string UserId, DateTimeOffset FailedAt)? _registrationFailureCache;
        private static readonly TimeSpan RegistrationFailureCacheTtl = TimeSpan.FromSeconds(30);

        // Invalidation epoch for the registration-failure cache. Each invalidation bumps it;
        // a check that STARTED under an older epoch must not repopulate the cache with its
        // (stale) result. Without this, a 404 for logout->login X returning AFTER
        // NotifyUserRegistrationCompleted(X) would re-cache the stale failure and keep the
        // registration gate spuriously closed until the TTL expires.
        private long _registrationInvalidationEpoch;

        // How close to expiry an access token must be before it is treated as expired.
        // A token right at expiry would be rejected by the API as soon as it is used;
        // treating it as expired here makes the refresh flow get a fresh token first.
        private static readonly TimeSpan ExpiredTokenSkew = TimeSpan.FromSeconds(30);

        public event EventHandler<AuthenticationStatusChangedEventArgs>? AuthenticationStatusChanged;

        public GrpcAuthenticationProvider(
            ILogger<GrpcAuthenticationProvider> logger,
            ITokenValidator tokenValidator,
            IClock clock,
            IAgentGate agentGate,
            IConfiguration configuration,
            IHttpClientFactory httpClientFactory)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _tokenValidator = tokenValidator ?? throw new ArgumentNullException(nameof(tokenValidator));
            _clock = clock ?? throw new ArgumentNullException(nameof(clock));
            _agentGate = agentGate ?? throw new ArgumentNullException(nameof(agentGate));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        /// <summary>
        /// The explicit timestamp from <see cref="IAuthStatusHandler.HandleAuthStatusUpdate"/> when given,
        /// otherwise the token's own expiry, otherwise one hour from now.
        /// </summary>
        private DateTimeOffset LocalExpiry(ClaimsPrincipal principal, DateTime? pushedExpiresAtUtc)
        {
            // A pushed timestamp wins over the token's own exp claim; its Kind is forced to UTC,
            // so a value sent with Unspecified kind is read as UTC, not local time.
            if (pushedExpiresAtUtc.HasValue)
                return new DateTimeOffset(DateTime.SpecifyKind(pushedExpiresAtUtc.Value, DateTimeKind.Utc));

            var expClaim = principal.FindFirst("exp")?.Value;
            // A missing or non-numeric exp claim falls back to one hour from now, so such a token
            // is never seen as expired by the skew check.
            if (string.IsNullOrEmpty(expClaim) || !long.TryParse(expClaim, out var expUnix))
            {
                // No expiry information - assume one hour from now.
                return _clock.UtcNow.AddHours(1);
            }

            return DateTimeOffset.FromUnixTimeSeconds(expUnix);
        }

        public Task<Result<AuthenticatedUser>> TryAuthenticateSilentlyAsync(CancellationToken cancellationToken = default)
        {
            // This provider relies on Electron to handle authentication
            // Silent authentication is not supported - return failure to indicate not authenticated
            // The platform will use cached authentication status from gRPC updates
            return Task.FromResult(Result.Failure<AuthenticatedUser>("Silent authentication not supported by gRPC provider"));
        }

        public async Task<Result<AuthenticatedUser>> LoginInteractiveAsync(CancellationToken cancellationToken = default)
        {
            // For testing, we don't actually handle login - Electron does
            // This method blocks until Electron sends us auth status update via gRPC

            _logger.LogInformation("Requesting interactive login from Electron");

            // Each call replaces the previous completion source, so an earlier caller that is
            // still waiting will only end by its own timeout or cancellation.
            _loginCompletionSource = new TaskCompletionSource<AuthenticatedUser>();

            try
            {
                // Wait for Electron to send us the auth status (or timeout after 5 minutes)
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The five-minute limit is linked with the caller's token, so whichever fires
                // first ends the wait with OperationCanceledException.
                cts.CancelAfter(TimeSpan.FromMinutes(5));

                var user = await _loginCompletionSource.Task.WaitAsync(cts.Token);
                return Result.Success(user);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("Login cancelled or timed out");
                return Result.Failure<AuthenticatedUser>("Login cancelled or timed out");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Login failed");
                return Result.Failure<AuthenticatedUser>(ex.Message);
            }
            finally
            {
                // Cleared in finally, so later status pushes no longer try to complete a login
                // nobody is waiting for.
                _loginCompletionSource = null;
            }
        }

        public Task<Result<AuthenticatedUser>> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
        {
            // For testing, token refresh is handled by Electron
            // Return failure to indicate we can't refresh
            return Task.FromResult(Result.Failure<AuthenticatedUser>("Token refresh should be handled by Electron"));
        }

        public Task<Result> LogoutAsync(CancellationToken cancellationToken = default)
        {
            _logger.LogInformation("Notifying Electron of logout");

            // Don't clear _currentAuthenticatedUid here - Electron will send us a logout status
            // which will reset authentication through HandleAuthStatusUpdate

            // The actual logout is handled by Electron
            return Task.FromResult(Result.Success());
        }

        /// <summary>
        /// Handle authentication status update from Electron
        /// </summary>
        public async Task<AuthStatusUpdateOutcome> HandleAuthStatusUpdate(bool isAuthenticated, string? userId, string? accessToken, string? refreshToken, DateTime? accessTokenExpiresAtUtc = null)
        {
            _logger.LogInformation("Received auth status update from Electron: IsAuthenticated={IsAuth}, UserId={UserId}", isAuthenticated, userId);

            try
            {
                if (isAuthenticated && !string.IsNullOrEmpty(accessToken))
                {
                    // Validate token with real validation
                    var principal = await _tokenValidator.ValidateTokenAsync(accessToken);
                    if (principal is null)
                    {
                        _logger.LogWarning("Token validation failed - rejecting authentication");
                        _loginCompletionSource?.TrySetException(new UnauthorizedAccessException("Invalid authentication token"));
                        // This failure path raises the event but leaves the agent gate untouched,
                        // unlike the degraded paths further down.
                        AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(false, null, null, null));
                        return AuthStatusUpdateOutcome.Failed;
                    }

                    // Extract user info with proper guard
                    var (username, email, firebaseUid) = _tokenValidator.ExtractUserInfo(principal);
                    if (string.IsNullOrEmpty(firebaseUid))
                    {
                        _logger.LogError("Token missing user ID claim - cannot authenticate");
                        _loginCompletionSource?.TrySetException(new UnauthorizedAccessException("Token missing required user ID claim"));
                        AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(false, null, null, null));
                        return AuthStatusUpdateOutcome.Failed;
                    }

                    // The derived GUID is only logged when the API returns no profile; the gate
                    // and events use the raw user ID from the token.
                    var derivedUserGuid = GenerateGuidFromFirebaseUid(firebaseUid).ToString();

                    // Check if this is just a token refresh for an already-authenticated user
                    // If so, we don't need to re-register or re-trigger the persistence flow
                    bool isTokenRefresh = !string.IsNullOrEmpty(_currentAuthenticatedUid) &&
                                         firebaseUid == _currentAuthenticatedUid;

                    if (isTokenRefresh)
                    {
                        _logger.LogDebug("Token refresh for already-authenticated user {UserId}, updating gate only", firebaseUid);

                        // Notify Platform of gate change (auth gate opens immediately for token refresh)
                        var refreshedExpiresAtUtc = LocalExpiry(principal, accessTokenExpiresAtUtc);
                        // Only the gate token is swapped here; the registration cache and the
                        // login completion source are not involved.
                        _agentGate.SetAuthStatus(true, firebaseUid, accessToken);

                        // Still need to notify about token refresh event
                        AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(true, firebaseUid, accessToken, refreshToken, refreshedExpiresAtUtc));

                        return AuthStatusUpdateOutcome.Authenticated;
                    }

                    var expiresAtUtc = LocalExpiry(principal, accessTokenExpiresAtUtc);

                    // Example: with the 30 s skew, a token expiring at 10:00:20 pushed at 10:00:00
                    // counts as expired and returns Degraded without calling the API.
                    if (expiresAtUtc <= _clock.UtcNow + ExpiredTokenSkew)
                    {
                        // The token delivered with this push is already expired, so the registration
                        // check cannot run - the API would just reject it with 401. The gate is closed
                        // until Electron pushes a status with a refreshed token.
                        _logger.LogWarning(
                            "Access token for user {UserId} expired at {ExpiresAtUtc:O} - registration not checked; waiting for a fresh token (degraded)",
                            firebaseUid, expiresAtUtc);

                        _loginCompletionSource?.TrySetException(new InvalidOperationException("Access token expired before registration could be verified"));
                        _agentGate.SetAuthStatus(false, null, null);
                        AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(false, null, null, null, isDegraded: true));

                        return AuthStatusUpdateOutcome.Degraded;
                    }

                    // Authentication successful - NOW open the gates AFTER registration verification
                    // This ensures sync operations don't start until we've confirmed the user exists in API
                    var user = AuthenticatedUser.Create(firebaseUid, username, email, accessToken, refreshToken, expiresAtUtc, _clock);

                    _logger.LogInformation("Authentication successful for user userId={UserId}", firebaseUid);
                    _logger.LogDebug("Authentication successful for user userId={UserId} ({Username})", firebaseUid, PiiMask.MaskUserName(username));
                    _logger.LogInformation("Verifying user registration and syncing data from API before opening auth gate...");

                    // FIRST: Verify user registration in API and sync user data
                    // This MUST complete BEFORE we open the auth gate or complete login
                    var registrationResult = await EnsureUserRegisteredThrottledAsync(email, username, firebaseUid, accessToken);
                    // NotRegistered leaves the gate as it was and does not close it, unlike
                    // TokenRejected, Degraded and Failed below, which all close it explicitly.
                    if (registrationResult.Outcome == UserRegistrationOutcome.NotRegistered)
                    {
                        // The API answered that this user is not registered.
                        // The gate stays closed - a user that the API has not registered must not sync.
                        _logger.LogWarning("User not registered in the API yet - auth gate stays closed until registration completes");
                        _loginCompletionSource?.TrySetException(new InvalidOperationException("Failed to register user in API"));
                        AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(false, null, null, null));

                        return AuthStatusUpdateOutcome.NotRegistered;
                    }

                    if (registrationResult.Outcome == UserRegistrationOutcome.TokenRejected)
                    {
                        // 401: the token reached the API and was refused. The gate stays closed until
                        // Electron pushes a refreshed token.
                        _logger.LogWarning("API rejected the access token for {UserId} (401) - auth gate stays closed until Electron pushes a refreshed token", firebaseUid);
                        _loginCompletionSource?.TrySetException(new UnauthorizedAccessException("Access token rejected by the API"));
                        _agentGate.SetAuthStatus(false, null, null);
                        // isDegraded marks that the user may still be valid and only
                        // the check could not finish, which differs from a plain signed-out event.
                        AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(
                            false, null, null, null, isDegraded: true));
                        return AuthStatusUpdateOutcome.TokenRejected;
                    }

                    if (registrationResult.Outcome == UserRegistrationOutcome.Degraded)
                    {
                        // The API endpoints are unreachable - can't confirm registration.
                        // The gate stays closed.
                        _logger.LogWarning("Could not verify user registration (network or API unavailable) - auth gate stays closed, NOT opened in full-auth state (degraded mode)");
                        _loginCompletionSource?.TrySetException(new InvalidOperationException("Unable to verify user registration - network unavailable (degraded mode)"));
                        _agentGate.SetAuthStatus(false, null, null);
                        AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(
                            false, null, null, null, isDegraded: true));
                        return AuthStatusUpdateOutcome.Degraded;
                    }

                    if (registrationResult.Outcome == UserRegistrationOutcome.Failed)
                    {
                        // Unexpected error verifying registration. Fail-closed, NOT cached (so the next
                        // change retries the check).
                        _logger.LogWarning("Unexpected error verifying user registration - auth gate stays closed (not cached, not treated as not-registered)");
                        _loginCompletionSource?.TrySetException(new InvalidOperationException("Unexpected error verifying user registration"));
                        _agentGate.SetAuthStatus(false, null, null);
                        AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(
                            false, null, null, null, isDegraded: true));
                        return AuthStatusUpdateOutcome.RegistrationCheckFailed;
                    }

                    // Registration verified and data synced from API
                    var userProfile = registrationResult.UserProfile;
                    if (userProfile is not null)
                    {
                        _logger.LogInformation("API UserGuid {UserGuid} for FirebaseUid {FirebaseUid}", userProfile.UserGuid, userProfile.FirebaseUid);
                    }
                    else
                    {
                        _logger.LogWarning("API did not return a user profile for {UserId} (derived UserGuid {DerivedUserGuid})", firebaseUid, derivedUserGuid);
                    }

                    _logger.LogInformation("User registration verified and data synced from API successfully");

                    // Note: User persistence to local storage is now handled by UserPersistenceEventHandler
                    // after the gate is opened, which triggers the post-login sync
                    _logger.LogDebug("User persistence will be handled by UserPersistenceEventHandler after gate opens");

                    // NOW open the gates - registration is complete and data is synced
                    _agentGate.SetAuthStatus(true, firebaseUid, accessToken);

                    // Track this user as authenticated for future token refresh detection
                    _currentAuthenticatedUid = firebaseUid;

                    // TrySetResult runs before the event, so a waiting LoginInteractiveAsync
                    // completes even if an event handler throws.
                    _loginCompletionSource?.TrySetResult(user);
                    AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(
                        true,
                        firebaseUid,
                        accessToken,
                        refreshToken,
                        expiresAtUtc,
                        // Pass the API's own UserGuid (when returned) instead of relying on a derivation from FirebaseUid
                        apiUserGuid: userProfile?.UserGuid,
                        apiFirebaseUid: userProfile?.FirebaseUid,
                        // Avoids later lookups to the local db to potentially hydrate the user info
                        apiUserName: userProfile?.UserName,
                        apiEmail: userProfile?.Email,
                        apiDisplayName: userProfile?.DisplayName));

                    return AuthStatusUpdateOutcome.Authenticated;
                }
                else
                {
                    // User is signed out
                    _agentGate.SetAuthStatus(false, null, null);
                    _currentAuthenticatedUid = null;
                    // Clearing the failure cache on sign-out lets the next sign-in ask the API
                    // again, without waiting out the TTL. The in-flight check is left alone and
                    // may still finish.
                    lock (_registrationCheckLock)
                    {
                        _registrationFailureCache = null;
                    }

                    AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(false, null, null, null));
                    return AuthStatusUpdateOutcome.SignedOut;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error processing authentication status update");
                // The exception is rethrown after the event, so the caller also sees the failure;
                // the login waiter gets the same exception.
                _loginCompletionSource?.TrySetException(ex);

                AuthenticationStatusChanged?.Invoke(this, new AuthenticationStatusChangedEventArgs(false, null, null, null));
                throw;
            }
        }

        /// <summary>
        /// Called when Electron reports that registration was just completed for a user.
        /// Bumps the invalidation epoch and clears a cached not-registered result for that user only,
        /// so the next check goes to the API instead of being served from a stale failure.
        /// </summary>
        public void NotifyUserRegistrationCompleted(string userId)
        {
            lock (_registrationCheckLock)
            {
                // The epoch is bumped even when the cache holds another user or nothing, so any
                // check already running when registration completes cannot write its result into
                // the cache.
                _registrationInvalidationEpoch++;
                // Only the entry for this user is cleared; a cached not-registered result for a
                // different user keeps its TTL.
                if (_registrationFailureCache is var cached && cached is not null && cached.Value.UserId == userId)
                {
                    _logger.LogInformation(
                        "Registration completed for {UserId} - invalidating cached not-registered result",
                        userId);
                    _registrationFailureCache = null;
                }
            }
        }

        /// <summary>
        /// Single-flight + TTL-cache wrapper around EnsureUserRegisteredAsync.
        /// Bursty calls reuse the same in-flight task; a not-registered result is cached
        /// for ~30s so subsequent calls don't re-hit the API.
        /// </summary>
        private Task<UserRegistrationResult> EnsureUserRegisteredThrottledAsync(string email, string username, string userId, string accessToken)
        {
            lock (_registrationCheckLock)
            {
                // Cached not-registered result for this user? -> skip the API call for a while.
                if (_registrationFailureCache is var cached && cached is not null && cached.Value.UserId == userId)
                {
                    // Example: a not-registered result stored at 12:00:00 is served until
                    // 12:00:29.999; from 12:00:30 the entry is dropped and the API is asked again.
                    if ((_clock.UtcNow - cached.Value.FailedAt) < RegistrationFailureCacheTtl)
                    {
                        _logger.LogDebug("Registration check throttled for {UserId} - returning cached not-registered result (TTL {TtlSeconds}s)",
                            userId, RegistrationFailureCacheTtl.TotalSeconds);
                        return Task.FromResult(UserRegistrationResult.NotRegistered());
                    }

                    // TTL expired -> fall through and re-check
                    _registrationFailureCache = null;
                }

                // Already a check in flight for same user? Share it (single-flight).
                if (_registrationCheckInFlight is not null && _registrationCheckInFlightUserId == userId)
                {
                    _logger.LogDebug("Registration check already in flight for {UserId} - sharing the pending call", userId);
                    // Callers with the same user get the identical task, so every waiter sees the
                    // same outcome, including Degraded or Failed. A different user does not share;
                    // it starts its own check and takes over the slot.
                    return _registrationCheckInFlight;
                }

                // Start a new check, keep the handle (single-flight). The epoch is captured under this
                // same lock, so a racing NotifyUserRegistrationCompleted after this point makes the
                // result stale and it is discarded by the epoch check in RunRegistrationCheckAsync.
                var epochAtStart = _registrationInvalidationEpoch;
                var task = RunRegistrationCheckAsync(email, username, userId, accessToken, epochAtStart);
                // A task that already finished has run its finally block, so storing it would
                // leave a completed task in the slot that nothing clears until the next check for
                // another user; only a pending task is kept for sharing.
                if (!task.IsCompleted)
                {
                    _registrationCheckInFlight = task;
                    _registrationCheckInFlightUserId = userId;
                }
                return task;
            }
        }

        private async Task<UserRegistrationResult> RunRegistrationCheckAsync(
            string email, string username, string userId, string accessToken, long epochAtStart)
        {
            try
            {
                var result = await EnsureUserRegisteredAsync(email, username, userId, accessToken).ConfigureAwait(false);

                lock (_registrationCheckLock)
                {
                    // Cache only a not-registered result, and only when no invalidation happened since
                    // this check started (a stale 404 from an old logout->login cycle must not
                    // re-close the registration gate for a fresh login).
                    var stillCurrent = _registrationInvalidationEpoch == epochAtStart;
                    // Only a not-registered result is cached, and only if no
                    // NotifyUserRegistrationCompleted ran since this check started; any other
                    // outcome clears the cache, so a later success also wipes an older
                    // not-registered entry.
                    _registrationFailureCache = result.Outcome == UserRegistrationOutcome.NotRegistered && stillCurrent
                        ? (userId, _clock.UtcNow)
                        : null;
                }

                return result;
            }
            finally
            {
                lock (_registrationCheckLock)
                {
                    // A check for another user may have replaced the in-flight slot meanwhile;
                    // only the slot this user owns is cleared, so that newer check stays
                    // shareable.
                    if (_registrationCheckInFlightUserId == userId)
                    {
                        _registrationCheckInFlight = null;
                        _registrationCheckInFlightUserId = null;
                    }
                }
            }
        }

        /// <summary>
        /// Verifies the user's registration by reading the user's own endpoint (GET <c>/users/me</c>).
        /// </summary>
        private async Task<UserRegistrationResult> EnsureUserRegisteredAsync(string email, string username, string userId, string accessToken)
        {
            try
            {
                var apiBaseUrl = _configuration.GetValue<string>("ApiBaseUrl");
                if (string.IsNullOrEmpty(apiBaseUrl))
                {
                    _logger.LogWarning("ApiBaseUrl not configured - skipping user registration verification");
                    // Without a configured base URL, the check counts as Registered with no
                    // profile, so the gate opens without any API call.
                    return UserRegistrationResult.Registered(null);
                }

                // Check if base URL already ends with /api
                apiBaseUrl = apiBaseUrl.TrimEnd('/');
                if (!apiBaseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                {
                    apiBaseUrl += "/api";
                }

                _logger.LogInformation("Using API base URL: {ApiBaseUrl}", apiBaseUrl);

                _logger.LogDebug("Calling GET {ApiUrl}/users/me for userId={UserId}", apiBaseUrl, userId);

                using var http = _httpClientFactory.CreateClient();
                http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                // The timeout shows up as a TaskCanceledException, which is handled below as
                // Degraded.
                http.Timeout = TimeSpan.FromSeconds(10);

                using var response = await http.GetAsync($"{apiBaseUrl}/users/me");

                // 404 with the not-registered problem -> the user is not registered.
                // Any other 404 points at a wrong API base URL and is treated as a failure.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    if (await IsNotRegisteredProblemAsync(response).ConfigureAwait(false))
                    {
                        _logger.LogInformation(
                            "User not registered in API yet (HTTP 404 {Code}) - gate stays closed until CompleteUserRegistration succeeds",
                            "user_not_registered");
                        return UserRegistrationResult.NotRegistered();
                    }

                    _logger.LogError("GET {ApiUrl}/users/me returned 404 without the not-registered problem - is the API base URL right?", apiBaseUrl);
                    return UserRegistrationResult.Failed();
                }

                // Unauthorized -> expired or invalid token. This reached the API and was refused, so it is
                // no evidence that the user has no account.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return UserRegistrationResult.TokenRejected();
                }

                if (response.IsSuccessStatusCode)
                {
                    var responseBody = await response.Content.ReadAsStringAsync();
                    _logger.LogInformation("User registration verified (HTTP {StatusCode})", (int)response.StatusCode);
                    _logger.LogDebug("User registration verified response body: {ResponseBody}", ProfileBodyForLog(responseBody));

                    // Parse the response to extract API user data
                    try
                    {
                        var userProfile = System.Text.Json.JsonSerializer.Deserialize<ApiUserProfile>(responseBody, new JsonSerializerOptions
                        {
                            PropertyNameCaseInsensitive = true
                        });

                        // A missing or empty UserGuid still counts as Registered, just without a
                        // profile, so the gate opens and the derived data is used.
                        if (userProfile?.UserGuid != null && userProfile.UserGuid != Guid.Empty)
                        {
                            _logger.LogInformation("Synced user data from API: UserGuid={UserGuid}, FirebaseUid={FirebaseUid}",
                                                 userProfile.UserGuid, userProfile.FirebaseUid);

                            // Store the user profile data for later use (e.g., persist to local DB)
                            // This ensures we use the correct UserGuid from the API instead of deriving it from FirebaseUid
                            return UserRegistrationResult.Registered(userProfile);
                        }
                        else
                        {
                            // User is registered but API didn't return user profile? Proceed anyway
                            _logger.LogWarning("API response did not contain a valid user profile");
                            return UserRegistrationResult.Registered(null);
                        }
                    }
                    catch (System.Text.Json.JsonException jsonEx)
                    {
                        // A body that cannot be parsed does not block sign-in, since the success
                        // status already confirms the user.
                        _logger.LogWarning(jsonEx, "Failed to parse API response - proceeding without user profile");
                        return UserRegistrationResult.Registered(null);
                    }
                }
                else
                {
                    var errorBody = await response.Content.ReadAsStringAsync();
                    _logger.LogError("Failed to verify user registration - HTTP {StatusCode}: {ErrorBody}",
                        (int)response.StatusCode, errorBody);
                    // Transient outcomes (5xx, 429, 408) -> Degraded (not cached: re-checkable once the
                    // cause disappears). Other 4xx/unexpected non-4xx -> Failed (fail-closed,
                    // not cached either: the next auth change must retry the check).
                    return IsTransientStatus(response.StatusCode) ? UserRegistrationResult.Degraded() : UserRegistrationResult.Failed();
                }
            }
            catch (HttpRequestException httpEx)
            {
                // Connection failures reach the API not at all, so they are handled as temporary
                // rather than as evidence about the account.
                _logger.LogError(httpEx, "HTTP error while registering user - API may be unreachable");
                return UserRegistrationResult.Degraded();
            }
            catch (TaskCanceledException timeoutEx)
            {
                _logger.LogError(timeoutEx, "Timeout while registering user");
                return UserRegistrationResult.Degraded();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error while registering user");
                return UserRegistrationResult.Failed();
            }
        }

        /// <summary>5xx, 429 and 408: the API or the path to it is temporarily unhealthy.</summary>
        private static bool IsTransientStatus(HttpStatusCode statusCode) =>
            statusCode == HttpStatusCode.RequestTimeout ||
            statusCode == HttpStatusCode.TooManyRequests ||
            (int)statusCode >= 500;

        /// <summary>
        /// True when the response body is the problem document the API returns when a valid
        /// token identifies a user the database does not have. Reads the machine code and the
        /// type URI as a fallback. The body is parsed as JSON, never matched as text.
        /// </summary>
        private static async Task<bool> IsNotRegisteredProblemAsync(HttpResponseMessage response)
        {
            try
            {
                var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // An empty or blank body can never be the problem document, so it gives false and
                // the 404 is handled as Failed.
                if (string.IsNullOrWhiteSpace(body))
                {
                    return false;
                }

                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;

                if (root.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                // The machine code is checked first; the type URI is a fallback for a body that
                // has no matching code.
                if (root.TryGetProperty("code", out var code) &&
                    code.ValueKind == JsonValueKind.String &&
                    code.GetString() == "user_not_registered")
                {
                    return true;
                }

                return root.TryGetProperty("type", out var type) &&
                    type.ValueKind == JsonValueKind.String &&
                    type.GetString() == "https://vendor.example/problems/user-not-registered";
            }
            catch (JsonException)
            {
                // Invalid JSON counts as "not the problem document", so a broken 404 body never
                // makes the user NotRegistered.
                return false;
            }
        }

        /// <summary>
        /// A copy of the profile body that is safe for the log: the display name is removed and
        /// the email and user name are masked.
        ///
        /// A body that cannot be parsed is replaced rather than echoed: a partial JSON fragment is
        /// exactly where an unmasked field would appear.
        /// </summary>
        private static string ProfileBodyForLog(string body)
        {
            System.Text.Json.Nodes.JsonNode? node;
            try
            {
                node = System.Text.Json.Nodes.JsonNode.Parse(body);
            }
            catch (System.Text.Json.JsonException)
            {
                // Only the length is logged, never the raw text, since an unparsed body could
                // still hold unmasked fields.
                return $"(not JSON, {body.Length} chars)";
            }

            if (node is not System.Text.Json.Nodes.JsonObject obj)
            {
                return $"(not a JSON object, {body.Length} chars)";
            }

            // The keys are copied to a list first, because removing or replacing entries while
            // enumerating the object directly would change it during iteration.
            foreach (var key in obj.Select(property => property.Key).ToList())
            {
                // Keys are matched ignoring case, in line with the case-insensitive
                // deserialisation above, so "Email" or "EMAIL" are masked too.
                if (key.Equals("displayName", StringComparison.OrdinalIgnoreCase))
                {
                    obj.Remove(key);
                }
                else if (key.Equals("email", StringComparison.OrdinalIgnoreCase))
                {
                    obj[key] = PiiMask.MaskEmail(StringValue(obj[key]));
                }
                else if (key.Equals("userName", StringComparison.OrdinalIgnoreCase))
                {
                    obj[key] = PiiMask.MaskUserName(StringValue(obj[key]));
                }
            }

            return obj.ToJsonString();
        }

        private static string? StringValue(System.Text.Json.Nodes.JsonNode? node) =>
            node is System.Text.Json.Nodes.JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

        // Generate a GUID from FirebaseUid using the shared converter
        private static Guid GenerateGuidFromFirebaseUid(string firebaseUid)
        {
            return FirebaseUidConverter.ToGuid(firebaseUid);
        }

        /// <summary>
        /// DTO for API user profile response
        /// </summary>
        private class ApiUserProfile
        {
            /// <summary>
            /// A response without userGuid deserialises to Guid.Empty, which the caller treats as
            /// having no profile.
            /// </summary>
            public Guid UserGuid { get; set; }
            public string Email { get; set; } = string.Empty;
            public string UserName { get; set; } = string.Empty;
            public string? DisplayName { get; set; }
            public string? FirebaseUid { get; set; }
        }

        /// <summary>
        /// Outcome of verifying a user against the API, with the user profile when one was returned.
        /// </summary>
        private sealed class UserRegistrationResult
        {
            public UserRegistrationOutcome Outcome { get; }
            public ApiUserProfile? UserProfile { get; }

            private UserRegistrationResult(UserRegistrationOutcome outcome, ApiUserProfile? userProfile)
            {
                Outcome = outcome;
                UserProfile = userProfile;
            }

            public static UserRegistrationResult Registered(ApiUserProfile? userProfile) =>
                new(UserRegistrationOutcome.Registered, userProfile);
            public static UserRegistrationResult NotRegistered() =>
                new(UserRegistrationOutcome.NotRegistered, null);
            public static UserRegistrationResult Degraded() =>
                new(UserRegistrationOutcome.Degraded, null);
            public static UserRegistrationResult TokenRejected() =>
                new(UserRegistrationOutcome.TokenRejected, null);
            public static UserRegistrationResult Failed() =>
                new(UserRegistrationOutcome.Failed, null);
        }

        private enum UserRegistrationOutcome
        {
            Registered = 0,
            NotRegistered = 1,
            Degraded = 2,
            TokenRejected = 3,
            Failed = 4,
        }
    }
}
