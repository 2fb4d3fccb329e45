using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Host.Gates;

/// <inheritdoc />
public sealed class AgentGate : IAgentGate, IAuthGate, IUpdateGate, IEntitlementsGate
{
    private readonly ILogger<AgentGate> _logger;
    private readonly bool _isDevelopment;

    // Thread-safe state tracking
    private volatile bool _authOk = false;
    /// <summary>
    /// Update starts open so a missing version report never blocks the gate; only an explicit
    /// SetUpdateStatus(false) closes it. Auth and entitlements start closed and must be confirmed.
    /// </summary>
    private volatile bool _updateOk = true;
    private volatile bool _entitlementsOk = false;
    private volatile bool _updateChecked = false;
    private volatile string? _userId;
    private volatile string? _token;
    private volatile string? _currentVersion;
    private volatile string? _requiredVersion;
    /// <summary>
    /// Not volatile because DateTimeOffset? cannot be; every read and write of it goes through
    /// _lock.
    /// </summary>
    private DateTimeOffset? _entitlementsExpiresAt;
    private readonly object _lock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="AgentGate"/> class.
    /// </summary>
    public AgentGate(ILogger<AgentGate> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // Either variable set to exactly "Development" switches the whole instance into
        // development mode for its lifetime; the comparison is case-sensitive, so "development"
        // stays production.
        _isDevelopment = Environment.GetEnvironmentVariable("DOTNET_ENVIRONMENT") == "Development" ||
                       Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") == "Development";

        if (_isDevelopment)
        {
            _logger.LogWarning("🔧 AgentGate running in DEVELOPMENT MODE - some checks may be bypassed");
        }
        else
        {
            _logger.LogInformation("AgentGate initialized - waiting for Auth and Entitlements confirmation (Update is open unless Electron reports a build below its minimum version)");
        }
    }

    /// <inheritdoc />
    public bool IsOpen
    {
        get
        {
            // The lock makes the three flags read as one consistent set even though each is
            // volatile on its own.
            lock (_lock)
            {
                // Development mode needs only Auth, so update and entitlements values never affect
                // IsOpen there.
                if (_isDevelopment)
                {
                    // In development: ONLY Auth is mandatory.
                    // Gate opens when Auth is OK, regardless of update/entitlements status
                    bool isOpen = _authOk;
                    if (!isOpen)
                    {
                        // The closed-gate debug line is written only when some other check has
                        // passed, which keeps an all-false startup quiet.
                        if (_updateOk || _entitlementsOk)
                        {
                            _logger.LogDebug("[DEV] Gate closed: Auth={AuthOk}, Update={UpdateOk}, Entitlements={EntOk}",
                                _authOk, _updateOk, _entitlementsOk);
                        }
                    }
                    return isOpen;
                }
                else
                {
                    // Production: Auth + Update + Entitlements
                    return _updateOk && _authOk && _entitlementsOk;
                }
            }
        }
    }

    /// <summary>
    /// Gets whether the update status is OK
    /// </summary>
    public bool UpdateOk
    {
        get { lock (_lock) return _updateOk; }
    }

    /// <summary>
    /// Gets whether the auth status is OK
    /// </summary>
    public bool AuthOk
    {
        get { lock (_lock) return _authOk; }
    }

    /// <summary>
    /// Gets whether the entitlements status is OK
    /// </summary>
    public bool EntitlementsOk
    {
        get { lock (_lock) return _entitlementsOk; }
    }

    /// <summary>
    /// Gets whether the user is authenticated
    /// </summary>
    public bool IsAuthenticated => AuthOk;

    /// <summary>
    /// Gets the user ID if authenticated
    /// </summary>
    public string? UserId => _userId;

    /// <summary>
    /// Gets the access token if authenticated
    /// </summary>
    public string? Token => _token;

    /// <summary>
    /// Gets whether an update check has been performed.
    /// </summary>
    public bool IsUpdateChecked => _updateChecked;

    /// <summary>
    /// Gets whether the app version satisfies Electron's minimum required version.
    /// </summary>
    public bool IsLatestVersion => UpdateOk;

    /// <summary>
    /// Gets the reported app version when an update decision exists.
    /// </summary>
    public string? CurrentVersion => _currentVersion;

    /// <summary>
    /// Gets the minimum accepted version when Electron reports one.
    /// </summary>
    public string? RequiredVersion => _requiredVersion;

    /// <summary>
    /// Gets when the confirmed entitlements expire, if known
    /// </summary>
    public DateTimeOffset? EntitlementsExpiresAt
    {
        get { lock (_lock) return _entitlementsExpiresAt; }
    }

    /// <summary>
    /// Event raised when gate state changes
    /// </summary>
    public event Action<bool>? StateChanged;

    /// <inheritdoc />
    public void SetAuthStatus(bool isAuthenticated, string? userId = null, string? token = null)
    {
        bool wasOpeningOrClosing;
        bool newState;

        lock (_lock)
        {
            // Open/closed is computed before and after the write under the same lock, so
            // StateChanged fires only on a real transition and never for a repeat of the same
            // value.
            var wasOpen = _isDevelopment ? _authOk : (_updateOk && _authOk && _entitlementsOk);

            // userId and token are always overwritten, so a call that omits them clears any
            // earlier values.
            _authOk = isAuthenticated;
            _userId = userId;
            _token = token;

            newState = _isDevelopment ? _authOk : (_updateOk && _authOk && _entitlementsOk);
            wasOpeningOrClosing = wasOpen != newState;
        }

        var modePrefix = _isDevelopment ? "[DEV] " : "";
        _logger.LogInformation("{Prefix}Auth status: IsAuthenticated={IsAuthenticated}, UserId={UserId}, AuthOk={AuthOk}, GateOpen={IsOpen}",
            modePrefix, isAuthenticated, userId ?? "(not provided)", _authOk, newState);

        // StateChanged is raised outside the lock so that handlers reading this gate back cannot
        // deadlock.
        if (wasOpeningOrClosing)
        {
            _logger.LogInformation("{ModePrefix}Agent gate state changed to: {IsOpen}", modePrefix, newState);
            StateChanged?.Invoke(newState);
        }
    }

    /// <inheritdoc />
    public void SetUpdateStatus(bool isLatest, string? currentVersion = null, string? requiredVersion = null)
    {
        bool wasOpeningOrClosing;
        bool newState;

        lock (_lock)
        {
            var wasOpen = _isDevelopment ? _authOk : (_updateOk && _authOk && _entitlementsOk);

            _updateOk = isLatest;
            // From here on IsUpdateChecked stays true, even when isLatest is false.
            _updateChecked = true;
            // Both versions are replaced on every call; null clears a value reported earlier.
            _currentVersion = currentVersion;
            _requiredVersion = requiredVersion;

            newState = _isDevelopment ? _authOk : (_updateOk && _authOk && _entitlementsOk);
            wasOpeningOrClosing = wasOpen != newState;
        }

        var modePrefix = _isDevelopment ? "[DEV] " : "";
        _logger.LogInformation(
            "{Prefix}Update status: IsLatest={IsLatest}, CurrentVersion={CurrentVersion}, RequiredVersion={RequiredVersion}, UpdateChecked={UpdateChecked}, UpdateOk={UpdateOk}, GateOpen={IsOpen}",
            modePrefix, isLatest, currentVersion ?? "(empty)", requiredVersion ?? "(none)", _updateChecked, _updateOk, newState);

        if (wasOpeningOrClosing)
        {
            _logger.LogInformation("{ModePrefix}Agent gate state changed to: {IsOpen}", modePrefix, newState);
            StateChanged?.Invoke(newState);
        }
    }

    /// <inheritdoc />
    public void SetEntitlementsStatus(bool isValid, DateTimeOffset? expiresAt = null)
    {
        bool wasOpeningOrClosing;
        bool newState;

        lock (_lock)
        {
            var wasOpen = _isDevelopment ? _authOk : (_updateOk && _authOk && _entitlementsOk);

            _entitlementsOk = isValid;
            // Passing null for expiresAt removes any earlier expiry, which IsValidForStart then
            // treats as never expiring.
            _entitlementsExpiresAt = expiresAt;

            newState = _isDevelopment ? _authOk : (_updateOk && _authOk && _entitlementsOk);
            wasOpeningOrClosing = wasOpen != newState;
        }

        var modePrefix = _isDevelopment ? "[DEV] " : "";
        _logger.LogInformation("{Prefix}Entitlements status: IsValid={IsValid}, ExpiresAt={ExpiresAt}, EntitlementsOk={EntitlementsOk}, GateOpen={IsOpen}",
            modePrefix, isValid, expiresAt?.ToString("yyyy-MM-dd HH:mm:ss") ?? "(none)", _entitlementsOk, newState);

        if (wasOpeningOrClosing)
        {
            _logger.LogInformation("{ModePrefix}Agent gate state changed to: {IsOpen}", modePrefix, newState);
            StateChanged?.Invoke(newState);
        }
    }

    /// <inheritdoc />
    public bool IsValidForStart(DateTimeOffset now)
    {
        lock (_lock)
        {
            if (_isDevelopment)
            {
                // Development mode ignores entitlements and expiry entirely.
                return _authOk;
            }

            if (!_entitlementsOk) return false;

            // If there's no scheduled expiration, treat entitlements as valid
            if (_entitlementsExpiresAt == null) return true;

            // Strictly after now: an expiry equal to now already counts as invalid.
            return _entitlementsExpiresAt.Value > now;
        }
    }

    /// <inheritdoc />
    public void UpdateAuthStatus(bool isAuthenticated)
    {
        // Carries over the stored id and token so that only the flag changes. The read happens
        // before SetAuthStatus takes the lock, so a concurrent set can race with it.
        SetAuthStatus(isAuthenticated, _userId, _token);
    }

    /// <inheritdoc />
    public void UpdateVersionStatus(bool isLatest)
    {
        SetUpdateStatus(isLatest, _currentVersion, _requiredVersion);
    }

    /// <inheritdoc />
    public void UpdateEntitlementsStatus(bool isValid)
    {
        SetEntitlementsStatus(isValid, _entitlementsExpiresAt);
    }

    /// <summary>
    /// Gets whether the entitlements have been confirmed.
    /// </summary>
    public bool HasValidEntitlements => EntitlementsOk;
}
