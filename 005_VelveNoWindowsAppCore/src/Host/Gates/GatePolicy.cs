using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Connectivity.Domain;
using VelveNo.WindowsApp.Core.Features.Recording.Application;
using VelveNo.WindowsApp.Core.Shared.Gpu;

namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <inheritdoc />
public sealed class GatePolicy : IGatePolicy, IStartGate
{
    private readonly IAgentGate _agentGate;
    private readonly IDatabaseGate _databaseGate;
    private readonly IGraphicsDeviceStatus _graphicsDevice;
    private readonly IIdentityContext _identity;
    private readonly IConnectivityService _connectivity;
    private readonly ILogger<GatePolicy> _logger;
    private readonly GatePolicyOptions _options;

    /// <summary>
    /// Initializes a new instance of the <see cref="GatePolicy"/> class.
    /// </summary>
    public GatePolicy(
        IAgentGate agentGate,
        IDatabaseGate databaseGate,
        IGraphicsDeviceStatus graphicsDevice,
        IIdentityContext identity,
        IConnectivityService connectivity,
        ILogger<GatePolicy> logger,
        IOptions<GatePolicyOptions> options)
    {
        _agentGate = agentGate ?? throw new ArgumentNullException(nameof(agentGate));
        _databaseGate = databaseGate ?? throw new ArgumentNullException(nameof(databaseGate));
        _graphicsDevice = graphicsDevice ?? throw new ArgumentNullException(nameof(graphicsDevice));
        _identity = identity ?? throw new ArgumentNullException(nameof(identity));
        _connectivity = connectivity ?? throw new ArgumentNullException(nameof(connectivity));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // A missing options wrapper or value falls back to the defaults of 6 h, 2 h and 30 min.
        _options = options?.Value ?? new GatePolicyOptions();
    }

    /// <inheritdoc />
    public bool CanStartNewSession(DateTimeOffset now)
    {
        return CanStartNewSession(now, out _);
    }

    /// <inheritdoc />
    public bool CanStartNewSession(DateTimeOffset now, out string? reason)
    {
        reason = null;

        // The local database gate comes before every other check here: a session row cannot land while the store is closed or degraded,
        // and a recording that cannot be filed is not started.
        var databaseSnapshot = _databaseGate.Snapshot;
        if (databaseSnapshot.State != DatabaseGateState.Ready)
        {
            // The failure category is preferred over the state name, so a failed gate reports for
            // example "Transient" rather than "Failed".
            var databaseReason = databaseSnapshot.FailureCategory?.ToString() ?? databaseSnapshot.State.ToString();
            reason = "Local database unavailable (" + databaseReason + ")";
            _logger.LogDebug(
                "Cannot start session - database gate is {State} ({Category})",
                databaseSnapshot.State, databaseReason);
            return false;
        }

        // Hardware precedes entitlements: an account without capture rights can still unlock
        // recording later, while a machine with no capture adapter never can.
        if (!_graphicsDevice.IsAvailable)
        {
            reason = "No graphics device - install the graphics driver to record";
            _logger.LogDebug("Cannot start session - no graphics device ({Reason})", _graphicsDevice.UnavailableReason);
            return false;
        }

        if (_identity.IdentityState == IdentityState.SignedOut)
        {
            reason = "No authenticated user - sign in required";
            _logger.LogDebug("Cannot start session - no authenticated user");
            return false;
        }

        // Offline decisions key off the identity's session mode, NOT _agentGate.IsValidForStart,
        // so an offline session is bounded by the offline cap rather than by the last
        // persisted entitlements.
        if (_identity.SessionMode == SessionMode.OfflineSession)
        {
            // Offline sessions skip the auth, update and entitlements checks below; only the
            // offline duration cap applies.
            if (!CanStartRecording(now, out reason))
            {
                return false;
            }

            _logger.LogInformation(
                "Allowing offline session start with fallback caps (identity: {IdentityState})", _identity.IdentityState);
            return true;
        }

        // When connectivity is degraded, allow session to start without contacting backend
        if (_connectivity.CurrentState == ConnectivityState.Degraded)
        {
            _logger.LogDebug("Connectivity degraded, checking minimal requirements for session start");

            // In degraded mode, we require only that we have cached authentication
            // and can record (sessions can work with cached credentials)
            if (_agentGate.AuthOk)
            {
                _logger.LogInformation("Allowing session start in degraded mode");
                return true;
            }

            reason = "Authentication required in degraded mode";
            _logger.LogDebug("Cannot start session in degraded mode - auth required");
            return false;
        }

        // Normal connected mode: require gate to be open
        if (!_agentGate.IsOpen)
        {
            // Gate is closed - cannot start session
            if (!_agentGate.AuthOk || !_agentGate.UpdateOk)
            {
                reason = $"Gate not open. UpdateOk={_agentGate.UpdateOk}, AuthOk={_agentGate.AuthOk}, EntitlementsOk={_agentGate.EntitlementsOk}";
                _logger.LogDebug("Cannot start new session - gate not open. UpdateOk={UpdateOk}, AuthOk={AuthOk}, EntitlementsOk={EntitlementsOk}",
                    _agentGate.UpdateOk, _agentGate.AuthOk, _agentGate.EntitlementsOk);
                return false;
            }
        }

        // Check entitlements AFTER verifying Auth and Update are OK:
        // in that case we can start with fallback caps
        if (!_agentGate.IsValidForStart(now))
        {
            // Allow session start when Auth+Update are OK but:
            // 1. Entitlements not OK (false) - user may not have premium, backend check pending
            // 2. Entitlements expired - will use conservative fallback caps during session
            // Fallback caps will be applied during the session based on what we know at the time
            _logger.LogInformation(
                "Can start new session with fallback caps - entitlements unconfirmed or expired (EntitlementsOk={EntitlementsOk}, ExpiresAt={ExpiresAt})",
                _agentGate.EntitlementsOk, _agentGate.EntitlementsExpiresAt);
            return true;
        }

        _logger.LogInformation("Can start new session - all gates open and entitlements valid");
        return true;
    }

    /// <inheritdoc />
    public bool CanStartRecording(DateTimeOffset now, out string? reason)
    {
        reason = null;

        // Only an open offline session imposes the fallback window; everything else
        // is allowed here.
        if (_identity.SessionMode != SessionMode.OfflineSession || _identity.IdentityState == IdentityState.SignedOut)
        {
            return true;
        }

        // Anchor the cap at the moment the fallback session opened, or now if that is unknown.
        var sessionStart = _identity.OfflineSessionStartedAtUtc ?? now;
        if (CanContinueIfExpired(now, sessionStart))
        {
            return true;
        }

        reason = RecordingRefusalCopy.OfflineTooLong(_options.MaxOfflineSessionDuration.TotalHours);
        return false;
    }

    /// <inheritdoc />
    public bool CanContinueIfExpired(DateTimeOffset now, DateTimeOffset sessionStart)
    {
        // Anchored on the identity's session mode, like the two checks above it.
        if (_identity.SessionMode == SessionMode.OfflineSession)
        {
            var duration = now - sessionStart;
            // Strictly greater: exactly 2 h of elapsed time is still allowed.
            if (duration > _options.MaxOfflineSessionDuration)
            {
                _logger.LogWarning(
                    "Offline session exceeded maximum duration of {MaxDuration} hours. Started at {StartTime}",
                    _options.MaxOfflineSessionDuration.TotalHours, sessionStart);
                return false;
            }

            _logger.LogDebug(
                "Allowing offline session to continue (duration: {Duration} minutes)", duration.TotalMinutes);
            return true;
        }

        // When connectivity is degraded, allow session to continue longer
        // This allows users to play games without network interruption
        if (_connectivity.CurrentState == ConnectivityState.Degraded)
        {
            var duration = now - sessionStart;
            if (duration > _options.MaxSessionDuration)
            {
                _logger.LogWarning(
                    "Session exceeded maximum duration of {MaxDuration} hours in degraded mode. Started at {StartTime}",
                    _options.MaxSessionDuration.TotalHours,
                    sessionStart);
                return false;
            }

            _logger.LogInformation(
                "Allowing session to continue in degraded mode (duration: {Duration} minutes)",
                duration.TotalMinutes);
            return true;
        }

        // Normal mode: check duration and entitlements
        if (now - sessionStart > _options.MaxSessionDuration)
        {
            _logger.LogWarning(
                "Session exceeded maximum duration of {MaxDuration} hours. Started at {StartTime}",
                _options.MaxSessionDuration.TotalHours,
                sessionStart);
            return false;
        }

        // Check if entitlements have expired - with grace period
        if (_agentGate.EntitlementsExpiresAt.HasValue)
        {
            // Expiry at exactly now does not count as expired here, unlike IsValidForStart. With
            // the 30 min grace, expiry at 12:00 still allows continuing until 12:30 inclusive.
            if (_agentGate.EntitlementsExpiresAt.Value < now)
            {
                // Entitlements have expired - check grace period
                var timeSinceExpiry = now - _agentGate.EntitlementsExpiresAt.Value;
                if (timeSinceExpiry > _options.EntitlementsOfflineGracePeriod)
                {
                    _logger.LogWarning(
                        "Entitlements expired {MinutesAgo} minutes ago, exceeding grace period of {GracePeriod} minutes",
                        timeSinceExpiry.TotalMinutes,
                        _options.EntitlementsOfflineGracePeriod.TotalMinutes);
                    return false;
                }

                _logger.LogInformation(
                    "Allowing session to continue despite expired entitlements (within {GracePeriod} minute grace period)",
                    _options.EntitlementsOfflineGracePeriod.TotalMinutes);
            }
        }

        return true;
    }
}

/// <summary>
/// Configuration options for gate policy timing rules.
/// </summary>
public sealed class GatePolicyOptions
{
    /// <summary>
    /// Default maximum session duration before forcing restart (6 hours).
    /// </summary>
    public static readonly TimeSpan DefaultMaxSessionDuration = TimeSpan.FromHours(6);

    /// <summary>
    /// Default maximum offline session duration (2 hours).
    /// </summary>
    public static readonly TimeSpan DefaultMaxOfflineSessionDuration = TimeSpan.FromHours(2);

    /// <summary>
    /// Default grace period for expired entitlements (30 minutes).
    /// </summary>
    public static readonly TimeSpan DefaultEntitlementsOfflineGracePeriod = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Gets or sets the maximum session duration before forcing restart.
    /// Default is 6 hours.
    /// </summary>
    public TimeSpan MaxSessionDuration { get; set; } = DefaultMaxSessionDuration;

    /// <summary>
    /// Gets or sets the maximum offline session duration.
    /// Default is 2 hours.
    /// </summary>
    public TimeSpan MaxOfflineSessionDuration { get; set; } = DefaultMaxOfflineSessionDuration;

    /// <summary>
    /// Gets or sets the grace period after expiry for offline sessions.
    /// Default is 30 minutes.
    /// </summary>
    public TimeSpan EntitlementsOfflineGracePeriod { get; set; } = DefaultEntitlementsOfflineGracePeriod;
}
