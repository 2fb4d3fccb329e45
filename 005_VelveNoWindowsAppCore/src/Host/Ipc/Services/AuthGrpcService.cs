using Google.Protobuf.WellKnownTypes;
using VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Ipc.Contracts;
using Grpc.Core;
using VelveNo.WindowsApp.Core.Host.Ipc.Auth;
using VelveNo.WindowsApp.Data.Models;
using VelveNo.WindowsApp.Core.Shared;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace VelveNo.WindowsApp.Core.Host.Ipc.Services;

/// <summary>
/// Serves the agent's auth RPCs. Each method catches its own failures and returns them in the reply
/// rather than as gRPC errors, except GetAuthState, which only suppresses expiry lookup failures.
/// </summary>
public sealed class AuthGrpcService : AuthService.AuthServiceBase
{
    private readonly IAgentGate _gate;
    private readonly IAuthStatusHandler _authHandler;
    private readonly IAccessTokenSource _tokenSource;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalUserRepository _localUserRepository;
    private readonly IConfiguration _configuration;
    private readonly ILogger<AuthGrpcService> _logger;

    public AuthGrpcService(
        IAgentGate gate,
        IAuthStatusHandler authHandler,
        IAccessTokenSource tokenSource,
        IHttpClientFactory httpClientFactory,
        ILocalUserRepository localUserRepository,
        IConfiguration configuration,
        ILogger<AuthGrpcService> logger)
    {
        _gate = gate;
        _authHandler = authHandler;
        _tokenSource = tokenSource;
        _httpClientFactory = httpClientFactory;
        _localUserRepository = localUserRepository;
        _configuration = configuration;
        _logger = logger;
    }

    /// <summary>
    /// Current gate state on demand — the Agent UI asks this when it attaches so it paints
    /// correctly instead of waiting for the next transition push. The token's own expiry is
    /// included (no token is ever returned) so the UI can detect an about-to-expire session
    /// and force a refresh BEFORE the gate goes unauthenticated.
    /// </summary>
    public override async Task<AuthState> GetAuthState(Empty request, ServerCallContext context)
    {
        Timestamp? expiresProto = null;

        if (_gate.IsAuthenticated)
        {
            try
            {
                // Retrieve the expiry through the token source and normalize it to UTC.
                var (_, expiresAt) = await _tokenSource.GetAsync(context.CancellationToken).ConfigureAwait(false);
                var dt = expiresAt;
                // SpecifyKind relabels the value and does not shift it. A value marked Local stays
                // at the same clock time but is treated as UTC. Timestamp.FromDateTime throws for
                // any Kind other than Utc, which is why this step comes first.
                if (dt.Kind != DateTimeKind.Utc) dt = DateTime.SpecifyKind(dt, DateTimeKind.Utc);
                expiresProto = Timestamp.FromDateTime(dt);
            }
            catch (OperationCanceledException)
            {
                // Caller cancelled — leave expiresProto null.
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Unable to retrieve token expiry for GetAuthState");
            }
        }

        // IsAuthenticated is read again here rather than reused from the check above, so the flag
        // reflects the gate at reply time. An empty UserId stands in for null because proto string
        // fields cannot be null.
        return new AuthState
        {
            IsAuthenticated = _gate.IsAuthenticated,
            UserId = _gate.UserId ?? string.Empty,
            AccessTokenExpiresAt = expiresProto,
            OccurredAt = Timestamp.FromDateTimeOffset(DateTimeOffset.UtcNow)
        };
    }

    public override async Task<AuthAck> UpdateAuthStatus(AuthStatusUpdate request, ServerCallContext context)
    {
        _logger.LogInformation(
            "UpdateAuthStatus received - IsAuthenticated={IsAuth}, UserId={UserId}, HasToken={HasToken}",
            request.IsAuthenticated, request.UserId ?? "(null)", !string.IsNullOrEmpty(request.AccessToken));

        try
        {
            // An authenticated push that lacks a token or an expiry reaches neither branch below,
            // so the token source keeps whatever it held before.
            DateTime? accessTokenExpiresAt = null;
            // Preserve the pushed expiry as UTC. Timestamp.ToDateTime() may yield a
            // non-UTC Kind, so normalize to UTC at the boundary, mirroring GetAuthState above.
            if (request.IsAuthenticated &&
                !string.IsNullOrWhiteSpace(request.AccessToken) &&
                request.AccessTokenExpiresAt != null)
            {
                var expires = request.AccessTokenExpiresAt.ToDateTime();
                // Same relabelling as in GetAuthState, so the token source and the handler both
                // receive a Utc-kind value.
                if (expires.Kind != DateTimeKind.Utc) expires = DateTime.SpecifyKind(expires, DateTimeKind.Utc);
                accessTokenExpiresAt = expires;
                // Stores the token only when all three fields are present. Without this the
                // handler could succeed while GetState later returns no expiry.
                _tokenSource.UpdatePushed(request.AccessToken, expires, request.UserId);
                _logger.LogDebug("UpdateAuthStatus - access token stored");
            }
            else if (!request.IsAuthenticated)
            {
                _logger.LogInformation("UpdateAuthStatus - signed out, clearing the access token");
                // Clearing happens before the handler runs, so nothing can read the signed-out
                // user's token while the gate transitions.
                _tokenSource.Clear();
            }

            // Called for every push, including sign-out and authenticated pushes without a usable
            // token. The handler receives the expiry only when the token was stored above;
            // otherwise it gets null.
            var outcome = await _authHandler.HandleAuthStatusUpdate(
                request.IsAuthenticated,
                request.UserId,
                request.AccessToken,
                refreshToken: null,
                accessTokenExpiresAtUtc: accessTokenExpiresAt);

            _logger.LogInformation("Auth bootstrap completed with outcome {Outcome}", outcome);

            // Only a completed bootstrap (or a sign-out) is a success. Every other outcome
            // surfaces as Success=false so the UI keeps its retry-recovery instead of treating
            // the agent as authenticated while the gate is still locked.
            return outcome switch
            {
                AuthStatusUpdateOutcome.Authenticated or AuthStatusUpdateOutcome.SignedOut
                    => new AuthAck { Success = true, Reason = "ok" },
                AuthStatusUpdateOutcome.NotRegistered
                    => new AuthAck { Success = false, Reason = "not-registered" },
                AuthStatusUpdateOutcome.TokenRejected
                    => new AuthAck { Success = false, Reason = "token-rejected" },
                AuthStatusUpdateOutcome.Degraded
                    => new AuthAck { Success = false, Reason = "degraded" },
                AuthStatusUpdateOutcome.RegistrationCheckFailed
                    => new AuthAck { Success = false, Reason = "registration-check-failed" },
                _
                    => new AuthAck { Success = false, Reason = "auth-failed" },
            };
        }
        catch (Exception ex)
        {
            // We log and surface the error rather than rethrowing. We deliberately do NOT clear
            // the token here — a retry can re-run the bootstrap with the same token.
            _logger.LogError(ex, "UpdateAuthStatus failed during bootstrap - token preserved for retry");
            // The exception message is used as the reason, which may be any text. Only the fixed
            // reasons from the switch above are stable for the UI to match on.
            return new AuthAck { Success = false, Reason = ex.Message };
        }
    }

    public override async Task<UserRegistrationResponse> CompleteUserRegistration(UserRegistrationRequest request, ServerCallContext context)
    {
        try
        {
            _logger.LogInformation("Completing user registration for {UserId}", request.UserId);

            // 1) Persist onto SQL Server via API
            await PersistToRemoteDatabase(request, context.CancellationToken);

            // 2) Mirror to local SQLite cache
            await PersistToLocalDatabase(request, context.CancellationToken);

            // Let the auth handler know that registration has completed for this user.
            _authHandler.NotifyUserRegistrationCompleted(request.UserId);

            // Re-run the bootstrap now that the user is registered; otherwise the agent
            // would stay gate-locked as NotRegistered until the next token rotation.
            var (token, tokenExpiresAt) = await _tokenSource.GetAsync(context.CancellationToken);
            // The handler is run again with the token the source now holds, so the outcome
            // reflects the registered user rather than the earlier NotRegistered result. GetAsync
            // above is not guarded here; if it throws, the whole call reports Success=false even
            // though both stores were already written.
            var postRegOutcome = await _authHandler.HandleAuthStatusUpdate(
                isAuthenticated: true,
                request.UserId,
                accessToken: token,
                refreshToken: null,
                accessTokenExpiresAtUtc: tokenExpiresAt);

            // Any outcome other than Authenticated still counts as a committed registration. The
            // reply stays Success=true but sets GateReopenPending, so the UI can wait for the next
            // auth push instead of assuming full access.
            if (postRegOutcome != AuthStatusUpdateOutcome.Authenticated)
            {
                // Registration itself committed; honest reason so the UI
                // doesn't claim "Success" while the gate is still locked.
                _logger.LogWarning(
                    "Post-registration bootstrap did not reach full auth (outcome {Outcome}) - gate re-open deferred to the next auth push",
                    postRegOutcome);
                return new UserRegistrationResponse
                {
                    Success = true,
                    Message = "Registration completed successfully; gate re-open pending",
                    GateReopenPending = true
                };
            }

            _logger.LogInformation("User registration completed successfully for {UserId}", request.UserId);

            return new UserRegistrationResponse
            {
                Success = true,
                Message = "Registration completed successfully"
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to complete user registration for {UserId}", request.UserId);
            return new UserRegistrationResponse
            {
                Success = false,
                Message = ex.Message
            };
        }
    }

    private async Task PersistToRemoteDatabase(UserRegistrationRequest request, CancellationToken ct)
    {
        try
        {
            // Get the JWT access token
            var (accessToken, _) = await _tokenSource.GetAsync(ct);

            // API base URL
            var apiBaseUrl = _configuration["ApiBaseUrl"];
            if (string.IsNullOrEmpty(apiBaseUrl))
            {
                _logger.LogError("ApiBaseUrl not configured - cannot persist user profile to remote SQL Server");
                throw new InvalidOperationException("ApiBaseUrl is not configured.");
            }

            var endpoint = BuildUserProfileApiUrl(apiBaseUrl);

            // Create HTTP client from the factory
            var httpClient = _httpClientFactory.CreateClient();

            // Set the bearer token in the Authorization header
            httpClient.DefaultRequestHeaders.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
            // The 10-second limit applies per request. A timeout surfaces as an exception and
            // fails the registration.
            httpClient.Timeout = TimeSpan.FromSeconds(10);

            var payload = new
            {
                userName = request.UserName,
                displayName = request.DisplayName,
                ageConfirmed = request.AgeConfirmed
            };

            var response = await httpClient.PutAsJsonAsync(endpoint, payload, ct);
            // A non-2xx status throws HttpRequestException. The catch below logs it and rethrows
            // it to the caller.
            response.EnsureSuccessStatusCode();
            _logger.LogInformation("User profile persisted to remote SQL Server");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist user profile to remote SQL Server");
            throw;
        }
    }

    private async Task PersistToLocalDatabase(UserRegistrationRequest request, CancellationToken ct)
    {
        try
        {
            // The conversion is deterministic, so repeated registrations for the same UserId
            // always resolve to the same row rather than creating duplicates.
            var userGuid = GenerateGuidFromFirebaseUid(request.UserId);  // Generate GUID from Firebase UID string
            var existing = await _localUserRepository.GetAsync(userGuid, ct);

            // On an existing row, the email and FirebaseUid are kept as they are. Only the name
            // fields and the login time change.
            if (existing != null)
            {
                existing.Username = request.UserName;
                existing.CachedDisplayName = request.DisplayName;
                existing.LastLogin = DateTime.UtcNow;
            }
            else
            {
                // New rows start with an empty Email because the registration request carries
                // none.
                existing = new LocalUser
                {
                    // Use the Firebase UID GUID as primary key for consistency across systems
                    UserGuid = userGuid,
                    FirebaseUid = request.UserId,
                    Username = request.UserName,
                    CachedDisplayName = request.DisplayName,
                    Email = string.Empty,
                    LastLogin = DateTime.UtcNow
                };
            }

            // Called in both branches, so a repeated registration updates the existing row instead
            // of failing on a duplicate key.
            await _localUserRepository.AddOrUpdateAsync(existing, ct);
            _logger.LogInformation("User profile persisted to local SQLite");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to persist user profile to local SQLite");
            throw;
        }
    }

    /// <summary>
    /// Builds the absolute URL for the remote user-profile endpoint (<c>PUT /users/me</c>).
    ///
    /// The configured API base URL may or may not already point at the ASP.NET Core app's
    /// <c>/api</c> prefix — e.g. both <c>https://profiles.example</c> and
    /// <c>https://profiles.example/api</c> are plausible deployments. Without normalization a missing
    /// <c>/api</c> yields a route that doesn't exist and the API replies 404 Not Found.
    /// </summary>
    internal static string BuildUserProfileApiUrl(string apiBaseUrl)
    {
        if (string.IsNullOrEmpty(apiBaseUrl))
            throw new InvalidOperationException("ApiBaseUrl is not configured.");

        // Drop any trailing slash so we never emit a double "//".
        apiBaseUrl = apiBaseUrl.TrimEnd('/');

        // Append the ASP.NET Core controller prefix only when the configured host doesn't
        // already include it, making the URL correct for both base-URL styles.
        if (!apiBaseUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            apiBaseUrl += "/api";

        return apiBaseUrl + "/users/me";
    }

    /// <summary>
    /// Converts Firebase UID (alphanumeric string) to a deterministic GUID for storage in GUID-based database columns.
    /// This ensures the same Firebase UID always maps to the same GUID.
    /// </summary>
    private static Guid GenerateGuidFromFirebaseUid(string firebaseUid)
    {
        return FirebaseUidConverter.ToGuid(firebaseUid);
    }

}
