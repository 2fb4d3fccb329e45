using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using VelveNo.Core.Domain.Constants;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;
using VelveNo.WindowsApp.Core.Features.Recording.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Models;
using VelveNo.Core.Features.Coaching.Compute;
using VelveNo.WindowsApp.Core.Features.Settings.Domain.Ports;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;
using Microsoft.Extensions.Logging;

namespace VelveNo.WindowsApp.Core.Features.Recording.Application;

/// <summary>
/// Controls automatic session start behavior based on user settings.
/// Monitors AutoRecord state changes and maintains session tracking to prevent
/// new automatic sessions when disabled while allowing existing sessions to complete.
/// </summary>
public sealed class AutoRecordGate : IAutoRecordGate, IStartGate, IStartupParticipant, IDisposable
{
    /// <summary>
    /// The canonical title ids that carry per-title AutoRecord toggles in
    /// <c>GameSettings</c>. Detected game names are canonicalized before they are
    /// compared against these ids.
    /// </summary>
    private static readonly string[] PerTitleAutoRecordIds = ["cod-bo6", "cod-bo7", "cod-mw4"];

    private readonly ConcurrentDictionary<Guid, SessionInfo> _activeSessions = new();
    private readonly ISettingsStore _settingsStore;
    private readonly IUserContext _userContext;
    private readonly IEventBus _eventBus;
    private readonly ILogger<AutoRecordGate> _logger;
    private IDisposable? _eventSubscription;
    private IDisposable? _settingChangedSubscription;
    private IDisposable? _authenticatedSubscription;
    private IDisposable? _loggedOutSubscription;
    private readonly IIdentityContext? _identity;

    // Each settings read takes a ticket; a read that finishes with a ticket not newer
    // than the last applied one is dropped instead of clobbering newer state.
    private long _nextLoadTicket;
    private long _appliedLoadTicket;

    // Bumped by any direct RecordingSettingsChanged event, so a slower, older GetAllAsync
    // read can't overwrite the authoritative global AutoRecord value with stale data.
    private long _autoRecordVersion;

    // Volatile for cross-thread reads without a lock on the hot path.
    private volatile bool _autoRecordEnabled = true;
    private volatile TitleToggles _titles = TitleToggles.Empty;
    private readonly object _stateLock = new();

    private static readonly Meter _meter = new("VelveNo.AutoRecordGate");
    private static readonly Counter<int> _sessionsStarted = _meter.CreateCounter<int>("autorecord.sessions.started");
    private static readonly Counter<int> _sessionsEnded = _meter.CreateCounter<int>("autorecord.sessions.ended");
    private static readonly Histogram<double> _sessionSeconds = _meter.CreateHistogram<double>("autorecord.session.seconds");

    public AutoRecordGate(
        ISettingsStore settingsStore,
        IUserContext userContext,
        IEventBus eventBus,
        ILogger<AutoRecordGate> logger,
        IIdentityContext? identity = null)
    {
        _settingsStore = settingsStore ?? throw new ArgumentNullException(nameof(settingsStore));
        _userContext = userContext ?? throw new ArgumentNullException(nameof(userContext));
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _identity = identity;
    }

    public string Name => "AutoRecord Gate";
    public StartupStages Stage => StartupStages.Producers;
    public int Priority => 20;

    /// <inheritdoc />
    public bool IsAutoRecordEnabled => _autoRecordEnabled;

    /// <summary>
    /// Event raised when AutoRecord state changes, allowing dependent services
    /// to sync their state without polling.
    /// </summary>
    public event Action<bool>? AutoRecordStateChanged;

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Subscribe to recording settings changes
        _eventSubscription = _eventBus.Subscribe<RecordingSettingsChanged>(OnRecordingSettingsChanged);

        // Subscribe to all setting changes to catch per-game toggle changes
        _settingChangedSubscription = _eventBus.Subscribe<SettingChanged>(OnSettingChanged);

        // Subscribe to user authentication events to handle user changes
        _authenticatedSubscription = _eventBus.Subscribe<UserAuthenticatedEvent>(OnUserAuthenticated);

        // Sign-out resets AutoRecord to its hardcoded defaults.
        _loggedOutSubscription = _eventBus.Subscribe<UserLoggedOutEvent>(OnUserLoggedOut);

        // An offline session with a cached identity re-reads the per-user settings.
        if (_identity is not null)
        {
            _identity.IdentityChanged += OnIdentityChanged;
        }

        // Fire-and-forget: startup completes before settings are read, so until the load lands the
        // gate answers with the enabled defaults.
        SafeVoid.Run(() => LoadUserSettingsAsync(_userContext.UserId, "startup", cancellationToken), _logger, "LoadUserSettingsAsync");

        _logger.LogInformation("AutoRecordGate started");
        return Task.CompletedTask;
    }

    private Task OnUserAuthenticated(UserAuthenticatedEvent evt, CancellationToken ct) =>
        LoadUserSettingsAsync(evt.UserId, "sign-in", ct);

    private void OnIdentityChanged(object? sender, EventArgs e)
    {
        // Copied to a local before testing, matching the null-checked field pattern.
        var identity = _identity;
        if (identity is not null &&
            identity.SessionMode == Features.Auth.Domain.Models.SessionMode.OfflineSession &&
            identity.IdentityState == Features.Auth.Domain.Models.IdentityState.SignedIn_Cached)
        {
            SafeVoid.Run(
                () => LoadUserSettingsAsync(_userContext.UserId, "offline session", CancellationToken.None),
                _logger, "OnIdentityChanged");
        }
    }

    /// <summary>
    /// Resets AutoRecord to its hardcoded defaults -- enabled, no per-lobby or per-title
    /// overrides -- when the user signs out. Replaces whatever state the last
    /// <see cref="LoadUserSettingsAsync"/> had loaded; nothing is read from storage.
    /// </summary>
    private Task OnUserLoggedOut(UserLoggedOutEvent evt, CancellationToken ct)
    {
        var wasEnabled = false;
        lock (_stateLock)
        {
            // Supersede any in-flight load and any not-yet-applied settings read, so a
            // snapshot taken before this sign-out can't re-apply the account's settings.
            _appliedLoadTicket = ++_nextLoadTicket;
            // Bumping the version also stops any pending snapshot from overriding the global
            // switch.
            _autoRecordVersion++;
            wasEnabled = ResetToDefaultsLocked();
        }

        _logger.LogInformation(
            "Signed out; AutoRecord reset to defaults (enabled, no per-title or per-mode toggles)");

        if (wasEnabled)
        {
            NotifyAutoRecordStateChanged(true);
        }

        return Task.CompletedTask;
    }

    private async Task LoadUserSettingsAsync(string? userId, string reason, CancellationToken ct)
    {
        long ticket;
        long autoRecordVersion;
        lock (_stateLock)
        {
            // Ticket and version are captured together under the lock before the read, so
            // ApplySnapshot can tell whether anything newer landed while GetAllAsync was awaited.
            ticket = ++_nextLoadTicket;
            autoRecordVersion = _autoRecordVersion;
        }

        if (string.IsNullOrWhiteSpace(userId))
        {
            _logger.LogInformation(
                "No user signed in ({Reason}); AutoRecord uses defaults until sign-in",
                reason);
            // Even the no-user path goes through ApplySnapshot so it obeys ticket ordering instead
            // of resetting state unconditionally.
            ApplySnapshot(ticket, autoRecordVersion, null);
            return;
        }

        VelveNoAppSettings? settings;
        try
        {
            settings = await _settingsStore.GetAllAsync(userId, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // A failed read is not rethrown; it applies defaults, so AutoRecord ends up enabled
            // rather than stuck at the previous user's value.
            _logger.LogError(ex, "Failed to read settings ({Reason}); defaulting AutoRecord to enabled", reason);
            settings = null;
        }

        if (ApplySnapshot(ticket, autoRecordVersion, settings) && settings != null)
        {
            _logger.LogInformation("AutoRecord state loaded ({Reason}) = {Enabled}", reason, _autoRecordEnabled);
        }
    }

    /// <summary>
    /// Applies a settings snapshot (or the defaults, if <paramref name="settings"/> is
    /// null) unless a newer load has already committed, so a slower, older <c>GetAllAsync</c>
    /// completing last can never roll <c>_autoRecordEnabled</c>/<c>_titles</c> back to a
    /// previous user or a stale value.
    /// </summary>
    private bool ApplySnapshot(long ticket, long autoRecordVersionAtRead, VelveNoAppSettings? settings)
    {
        bool changed;
        bool newEnabled;

        lock (_stateLock)
        {
            // A ticket at or below the last applied one means a newer read, a sign-out or a reset
            // already committed; applying this one would roll state back.
            if (ticket <= _appliedLoadTicket)
            {
                _logger.LogDebug(
                    "Dropping stale AutoRecord settings read (ticket {Ticket} <= {Applied})",
                    ticket, _appliedLoadTicket);
                return false;
            }
            _appliedLoadTicket = ticket;

            _titles = TitleToggles.From(settings?.Games);

            // Per-title toggles are always taken from the snapshot, but the global switch is only
            // overwritten when no direct RecordingSettingsChanged arrived since this read began.
            var previousEnabled = _autoRecordEnabled;
            // If a direct AutoRecord change landed while this read was already stale,
            // don't let an older GetAllAsync snapshot overwrite that authoritative event.
            if (autoRecordVersionAtRead == _autoRecordVersion)
            {
                // A null snapshot (no user, failed read) falls back to enabled, matching the
                // sign-out defaults.
                _autoRecordEnabled = settings?.Recording.AutoRecord ?? true;
            }
            newEnabled = _autoRecordEnabled;
            changed = previousEnabled != newEnabled;
        }

        if (changed)
        {
            NotifyAutoRecordStateChanged(newEnabled);
        }

        return true;
    }

    /// <summary>
    /// Resets all tracked state to the hardcoded defaults: enabled, with no per-title
    /// or per-mode toggles. Must be called with <c>_stateLock</c> held. Returns whether
    /// the enabled value actually changed, so the caller can decide whether to notify.
    /// </summary>
    private bool ResetToDefaultsLocked()
    {
        _titles = TitleToggles.Empty;
        var previousEnabled = _autoRecordEnabled;
        _autoRecordEnabled = true;
        return previousEnabled != _autoRecordEnabled;
    }

    private Task OnSettingChanged(SettingChanged e, CancellationToken ct)
    {
        if (!string.Equals(e.Category, "games", StringComparison.OrdinalIgnoreCase))
        {
            return Task.CompletedTask;
        }

        // Per-game toggles arrive only as SettingChanged, so reload the snapshot here.
        SafeVoid.Run(() => ReloadTitleMapAsync(ct), _logger, "ReloadTitleMapAsync");
        return Task.CompletedTask;
    }

    private async Task ReloadTitleMapAsync(CancellationToken ct)
    {
        var userId = _userContext.UserId;
        if (string.IsNullOrWhiteSpace(userId))
        {
            return;
        }

        long ticket;
        long autoRecordVersion;
        lock (_stateLock)
        {
            ticket = ++_nextLoadTicket;
            autoRecordVersion = _autoRecordVersion;
        }

        // Unlike the load path, a throwing read here is not caught locally; it escapes to
        // SafeVoid.Run and no snapshot is applied.
        var settings = await _settingsStore.GetAllAsync(userId, ct).ConfigureAwait(false);
        ApplySnapshot(ticket, autoRecordVersion, settings);
    }

    /// <inheritdoc />
    public bool IsTitleAutoRecordEnabled(string gameNameOrId)
    {
        if (string.IsNullOrWhiteSpace(gameNameOrId))
            return true;

        // The map is keyed by canonical ids, so canonicalize the input first.
        var key = GameIdCanonicalizer.Canonicalize(gameNameOrId);
        // Titles without an entry count as enabled; only an explicit false blocks.
        return !_titles.Enabled.TryGetValue(key, out var enabled) || enabled;
    }

    /// <summary>
    /// Maps the canonical lobby type (<c>ranked_play</c>/<c>multiplayer</c>/<c>private_match</c>)
    /// to its <see cref="GameModes"/> flag. Any other value yields <c>null</c>, which the
    /// caller treats as enabled.
    /// </summary>
    private static bool? ReadLobbyFlag(GameModes modes, string canonicalLobbyType) => canonicalLobbyType switch
    {
        "ranked_play" => modes.Ranked,
        "multiplayer" => modes.Public,
        "private_match" => modes.Private,
        _ => null,
    };

    /// <inheritdoc />
    public bool IsLobbyAutoRecordEnabled(
        string gameNameOrId, string? canonicalLobbyType, string? modeVariant, int? lobbyBots)
    {
        // No resolved lobby type at all -- nothing to gate on. A CDL private lobby is
        // gated by its own toggle.
        var normalizedLobbyType = AnalysisLobbyTypes.Normalize(canonicalLobbyType);
        if (normalizedLobbyType is null)
            return true;
        if (string.IsNullOrWhiteSpace(gameNameOrId))
            return true;

        var key = GameIdCanonicalizer.Canonicalize(gameNameOrId);
        // Lobby gating only applies to titles listed in PerTitleAutoRecordIds; any other game is
        // always allowed.
        if (!_titles.Modes.TryGetValue(key, out var modes))
            return true; // No per-title entry (unknown/ungated game id) -- default to enabled.

        // The CDL check runs before the generic lobby flag, so a CDL private lobby follows
        // modes.Cdl, not modes.Private.
        if (PrivateMatchClasses.IsCdlPrivateLobby(normalizedLobbyType, modeVariant, lobbyBots))
            return modes.Cdl;

        return ReadLobbyFlag(modes, normalizedLobbyType) ?? true;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _eventSubscription?.Dispose();
        _eventSubscription = null;

        _settingChangedSubscription?.Dispose();
        _settingChangedSubscription = null;

        _authenticatedSubscription?.Dispose();
        _authenticatedSubscription = null;

        _loggedOutSubscription?.Dispose();
        _loggedOutSubscription = null;

        if (_identity is not null)
        {
            _identity.IdentityChanged -= OnIdentityChanged;
        }

        // Clear active sessions on shutdown
        _activeSessions.Clear();

        _logger.LogInformation("AutoRecordGate stopped");
        return Task.CompletedTask;
    }

    public bool CanStartNewSession(DateTimeOffset now, out string? reason)
    {
        reason = null;

        // Block new session starts when AutoRecord is disabled
        if (!_autoRecordEnabled)
        {
            reason = "AutoRecord is disabled";
            _logger.LogDebug("Automatic session start blocked - AutoRecord is disabled");
            return false;
        }

        _logger.LogDebug("Automatic session start allowed - AutoRecord is enabled");
        return true;
    }

    public void RegisterSession(Guid sessionId, DateTimeOffset startTime)
    {
        // TryAdd makes registration idempotent; a duplicate id is neither recounted in metrics nor
        // restarts its timer.
        if (_activeSessions.TryAdd(sessionId, new SessionInfo(sessionId, startTime)))
        {
            _sessionsStarted.Add(1);
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Registered session {SessionId} at {StartTime}",
                    sessionId, startTime);
            }
        }
        else
        {
            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.LogTrace("Session {SessionId} already registered", sessionId);
            }
        }
    }

    public void UnregisterSession(Guid sessionId)
    {
        if (_activeSessions.TryRemove(sessionId, out var info))
        {
            // Duration uses the current UTC clock, not the caller's clock passed to
            // RegisterSession.
            var seconds = (DateTimeOffset.UtcNow - info.StartTime).TotalSeconds;
            _sessionsEnded.Add(1);
            _sessionSeconds.Record(seconds);
            if (_logger.IsEnabled(LogLevel.Debug))
            {
                _logger.LogDebug("Unregistered session {SessionId} after {Seconds:N1}s",
                    sessionId, seconds);
            }
        }
        else
        {
            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.LogTrace("Session {SessionId} was not registered", sessionId);
            }
        }
    }

    public bool CanContinueSession(Guid sessionId, DateTimeOffset sessionStart)
    {
        // Allow continuation if session is registered (was started before AutoRecord was disabled)
        if (_activeSessions.ContainsKey(sessionId))
        {
            _logger.LogDebug("Session {SessionId} can continue - registered session", sessionId);
            return true;
        }

        _logger.LogWarning("Session {SessionId} not found in registered sessions", sessionId);
        return false;
    }

    /// <summary>
    /// Notifies listeners that AutoRecord state has changed.
    /// </summary>
    /// <param name="enabled">The new enabled state.</param>
    private void NotifyAutoRecordStateChanged(bool enabled)
    {
        try
        {
            // A throwing listener is logged and swallowed so it cannot break the settings path
            // that raised the change.
            AutoRecordStateChanged?.Invoke(enabled);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error notifying AutoRecord state change listeners");
        }
    }

    private Task OnRecordingSettingsChanged(RecordingSettingsChanged evt, CancellationToken ct)
    {
        var newState = evt.NewSettings.AutoRecord;
        bool oldState;
        lock (_stateLock)
        {
            // Also supersede any older in-flight GetAllAsync read so it cannot later
            // overwrite this authoritative AutoRecord event.
            _autoRecordVersion++;

            // read-then-write under the same lock as ApplySnapshot, so the two can't interleave
            oldState = _autoRecordEnabled;
            _autoRecordEnabled = newState;
        }

        // Listeners are notified outside the lock, and only on an actual change, so a handler
        // cannot deadlock against ApplySnapshot.
        if (oldState != newState)
        {
            _logger.LogInformation(
                "AutoRecord state changed from {OldState} to {NewState}",
                oldState, newState);

            NotifyAutoRecordStateChanged(newState);

            // When disabled, existing sessions continue but no new ones start
            if (!newState)
            {
                var activeCount = _activeSessions.Count;
                if (activeCount > 0)
                {
                    _logger.LogInformation(
                        "AutoRecord disabled with {Count} active sessions that will continue until completion",
                        activeCount);
                }
            }
        }

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _eventSubscription?.Dispose();
        _settingChangedSubscription?.Dispose();
        _authenticatedSubscription?.Dispose();
        _loggedOutSubscription?.Dispose();
        if (_identity is not null)
        {
            _identity.IdentityChanged -= OnIdentityChanged;
        }
        _activeSessions.Clear();
    }

    private sealed record SessionInfo(
        Guid SessionId,
        DateTimeOffset StartTime);

    /// <summary>
    /// Snapshot of the per-title/per-mode AutoRecord toggles, swapped in as one unit so
    /// a concurrent reader can never observe a half-built map. A game with no entry here
    /// defaults to "enabled".
    /// </summary>
    private sealed class TitleToggles
    {
        public static readonly TitleToggles Empty = new(
            new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, GameModes>(StringComparer.OrdinalIgnoreCase));

        private TitleToggles(IReadOnlyDictionary<string, bool> enabled, IReadOnlyDictionary<string, GameModes> modes)
        {
            Enabled = enabled;
            Modes = modes;
        }

        public IReadOnlyDictionary<string, bool> Enabled { get; }
        public IReadOnlyDictionary<string, GameModes> Modes { get; }

        public static TitleToggles From(GameSettings? games)
        {
            if (games == null)
            {
                return Empty;
            }

            var enabled = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            var modes = new Dictionary<string, GameModes>(StringComparer.OrdinalIgnoreCase);
            // Only these ids are read; titles missing from settings get no entry and so default to
            // enabled.
            foreach (var canonicalId in PerTitleAutoRecordIds)
            {
                var title = games.ForCanonicalTitle(canonicalId);
                if (title == null)
                {
                    continue;
                }
                enabled[canonicalId] = title.Enabled;
                modes[canonicalId] = title.Modes;
            }
            return new TitleToggles(enabled, modes);
        }
    }
}
