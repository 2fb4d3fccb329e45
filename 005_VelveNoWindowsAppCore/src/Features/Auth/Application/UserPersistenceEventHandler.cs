using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Events;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.Settings.Application;
using VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;
using VelveNo.WindowsApp.Core.Host.Gates;
using VelveNo.WindowsApp.Core.Host.Startup;
using VelveNo.WindowsApp.Core.Shared.Application;
using VelveNo.WindowsApp.Core.Shared.Application.Time;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.WindowsApp.Core.Features.Auth.Application;

/// <summary>
/// Handles user persistence to SQLite after authentication.
/// 
/// CRITICAL: This handler ensures online-first create-or-update semantics and resilient behavior.
/// 
/// Architecture Flow:
/// =================
/// 1. SQL Server is the source of truth (created during registration)
/// 2. SQLite receives a DB-faithful cache populated after successful online login
/// 3. GUID from SQL Server is authoritative primary key for all local writes
/// 4. No provisional users are ever created from Firebase-only state
/// 
/// Flow:
/// UserAuthenticatedEvent (from login)
///   ↓
///   Handler subscribes
///   ↓
///   Is SQL Server available? (CanPromote = true)
///     ├─ YES: 
///     │       Sync user from SQL Server API response (GUID-based)
///     │       Find or create with SQL Server GUID
///     │       Store Firebase UID for future logins
///     │       Initialize user settings from defaults
///     └─ NO:
///             Skip SQLite persistence (no user to sync yet)
///             User remains in "degraded mode" without local user record
///   ↓
///   Info logs track all operations
///   ↓
///   No further action - user proceeds to main window
/// 
/// Why GUID is Primary Key:
/// ========================
/// - Identifies user across servers, local cache, and devices permanently
/// - Firebase UID can change (after account recovery), GUID cannot
/// - Enables clean offline fallback and data synchronization
/// - Enables future multi-device sync
/// 
/// Why We Don't Provide Default Display Names:
/// =============================================
/// - Empty displayName is intentional (user hasn't been prompted yet)
/// - DisplayName is set later when user explicitly chooses it on first login screen
/// - This keeps SQLite user data honest to actual server state
/// </summary>
public sealed class UserPersistenceEventHandler : IStartupParticipant, IDisposable
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly IEventBus _eventBus;
    private readonly IClock _clock;
    private readonly IDatabaseGate _databaseGate;
    private readonly ILogger<UserPersistenceEventHandler> _logger;
    private readonly DatabaseReadyReplay<UserAuthenticatedEvent> _replayWhenDbReady;
    private readonly IOfflineRevocationLedger _revocations;
    private readonly CancellationTokenSource _stopping = new();
    private IDisposable? _authSubscription;
    private IDisposable? _logoutSubscription;
    private bool _gateSubscribed;
    private int _revocationRetryScheduled;

    /// <summary>
    /// Longest the revocation path waits between attempts while the database is down. The
    /// backoff stops here rather than growing without limit: opening the database can only gain
    /// a few minutes to a deliberate setup timeout, so a failure this long is not about to end.
    /// It is still far below the freshness the runtime gate re-checks, so a late apply cannot
    /// stretch offline eligibility.
    /// </summary>
    private static readonly TimeSpan MaxRevocationRetryDelay = TimeSpan.FromMinutes(5);

    /// <summary>
    /// First delay before the revocation path retries. Doubles per attempt up to
    /// <see cref="MaxRevocationRetryDelay"/>. Seconds rather than milliseconds - the debounced
    /// write it finishes only runs once the loaded user has aged past the debounce window, and a
    /// tighter backoff would repeatedly tear down the database the app is using just to write
    /// back a restored timestamp. Settable so tests do not wait out the retry backoff.
    /// </summary>
    internal TimeSpan InitialRevocationRetryDelay { get; init; } = TimeSpan.FromSeconds(15);

    private TimeSpan _revocationRetryDelay;

    /// <summary>
    /// Canonical name used for DI registration and error messages.
    /// </summary>
    public string Name => "User Persistence Handler";

    /// <summary>
    /// Consumers — subscribes to the event bus at the tail of startup, after the
    /// supporting services it needs are warm.
    /// </summary>
    public StartupStages Stage => StartupStages.Consumers;

    public int Priority => 0;

    public UserPersistenceEventHandler(
        IServiceScopeFactory scopeFactory,
        IEventBus eventBus,
        IClock clock,
        IDatabaseGate databaseGate,
        IOfflineRevocationLedger revocations,
        ILogger<UserPersistenceEventHandler> logger)
    {
        _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
        _eventBus = eventBus ?? throw new ArgumentNullException(nameof(eventBus));
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _databaseGate = databaseGate ?? throw new ArgumentNullException(nameof(databaseGate));
        _revocations = revocations ?? throw new ArgumentNullException(nameof(revocations));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // A sign-in that landed while the database was unavailable is replayed once it opens,
        // so the user record still settles when the user signs in and is then signed out.
        _replayWhenDbReady = new DatabaseReadyReplay<UserAuthenticatedEvent>(
            _databaseGate,
            evt => OnUserAuthenticatedAsync(evt, CancellationToken.None),
            _logger);
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting {Handler}", nameof(UserPersistenceEventHandler));
        _authSubscription = _eventBus.Subscribe<UserAuthenticatedEvent>(OnUserAuthenticatedAsync);
        _logoutSubscription = _eventBus.Subscribe<UserLoggedOutEvent>(OnUserLoggedOutAsync);

        // The ledger's whole purpose is sign-outs that happen while the database is down. If
        // the database reaches Ready after this handler started, nothing else fires an event
        // the handler listens for, so without the subscription those revocations would sit
        // pending until some unrelated database event happened to arrive - and until then the
        // next sign-in could presume offline eligibility from an offline session the operator
        // had already ended.
        _databaseGate.StateChanged += OnDatabaseGateChanged;
        // Recorded so StopRevocationWork removes the gate handler only when it was attached.
        _gateSubscribed = true;

        // Pending revocations survive a restart, and ApplyPending only runs again on a
        // database transition - which at startup arrives before this handler subscribes.
        // Re-check now rather than waiting for the gate to cycle.
        OnDatabaseGateChanged();

        _logger.LogInformation("{Handler} subscribed to auth events", nameof(UserPersistenceEventHandler));
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Stopping {Handler}", nameof(UserPersistenceEventHandler));

        // Stop taking new events before cancelling, so nothing schedules a retry that
        // nothing will then stop.
        _authSubscription?.Dispose();
        _logoutSubscription?.Dispose();
        _authSubscription = null;
        _logoutSubscription = null;

        _replayWhenDbReady.Dispose();
        StopRevocationWork();
        return Task.CompletedTask;
    }

    private async Task OnUserAuthenticatedAsync(UserAuthenticatedEvent evt, CancellationToken ct)
    {
        _logger.LogInformation("Processing UserAuthenticatedEvent for {UserId}", evt.UserId);

        // Sync user from SQL Server if API response was successful and contains valid user data
        // This is the most authoritative path - the data comes directly from SQL Server API response
        if (evt.ApiUserGuid.HasValue)
        {
            var userGuid = evt.ApiUserGuid.Value;
            // Falls back to the sign-in user id when the API returns no Firebase UID.
            var firebaseUid = evt.ApiFirebaseUid ?? evt.UserId;

            _logger.LogInformation(
                "Syncing user from SQL Server: UserGuid={UserGuid}, FirebaseUid={FirebaseUid}",
                userGuid, firebaseUid);

            if (_databaseGate.Snapshot.State != DatabaseGateState.Ready)
            {
                _logger.LogWarning("Skipping SQLite persistence - database gate is {State} ({Category}); it runs when the database opens",
                    _databaseGate.Snapshot.State, _databaseGate.Snapshot.FailureCategory?.ToString() ?? "(none)");
                // Only events carrying an API GUID are deferred; Firebase-only sign-ins never
                // reach the database path.
                _replayWhenDbReady.Defer(evt);
                return;
            }

            // Repository and settings are scoped, so a fresh scope is made per event instead of
            // holding them in this singleton handler.
            using var scope = _scopeFactory.CreateScope();
            var userRepository = scope.ServiceProvider.GetRequiredService<ILocalUserRepository>();
            var settingsService = scope.ServiceProvider.GetRequiredService<SettingsApplicationService>();

            try
            {
                // Persist real API username/email instead of placeholders
                var username = (evt.ApiUserName ?? evt.Username ?? string.Empty).Trim();
                var email = (evt.ApiEmail ?? evt.Email ?? string.Empty).Trim();

                // Find or create user by GUID (SQL Server authoritative identifier)
                var localUser = await userRepository.GetAsync(userGuid, ct);

                if (localUser == null)
                {
                    // Create new SQLite record with SQL Server GUID as primary key
                    localUser = new LocalUser
                    {
                        UserGuid = userGuid,
                        FirebaseUid = firebaseUid, // Store for fallback login path later
                    };
                }

                // Update all mutable fields from API response
                localUser.Username = username;
                localUser.Email = email;
                // A default timestamp means the event carried none, so the clock stands in.
                localUser.LastLogin = evt.AuthenticatedAtUtc != default
            ? evt.AuthenticatedAtUtc.UtcDateTime
            : _clock.UtcNow.UtcDateTime;

                // Only update FirebaseUid if it's missing (don't overwrite existing)
                if (string.IsNullOrEmpty(localUser.FirebaseUid) && !string.IsNullOrEmpty(firebaseUid))
                {
                    localUser.FirebaseUid = firebaseUid;
                    _logger.LogInformation("Backfilled FirebaseUid for existing SQLite user: {UserGuid}", userGuid);
                }

                // Update cached UI values
                localUser.CachedDisplayName = evt.ApiDisplayName ?? evt.DisplayName ?? username;
                localUser.CachedEmail = email;

                // Update LastOnlineAuthAtUtc ONLY when there's a valid access token
                // This prevents updating the authentication timestamp when performing offline-only workspace access
                // (e.g., sync initial pull) where no actual authentication occurred
                // Invariant: LastOnlineAuthAtUtc != null ⟺ HasValidAccessToken
                if (evt.HasValidAccessToken)
                {
                    // Uses the clock, not the event's time, so a replayed event stamps when the
                    // write actually happened.
                    localUser.LastOnlineAuthAtUtc = _clock.UtcNow;

                    // Opaque Firebase broker id — NOT a credential. Retained solely so the
                    // next launch's silent re-auth can find its Firebase session.
                    if (!string.IsNullOrEmpty(evt.HomeAccountId))
                    {
                        localUser.HomeAccountId = evt.HomeAccountId;
                    }

                    _logger.LogDebug("Updated LastOnlineAuthAtUtc for user {UserGuid}", userGuid);
                }
                else
                {
                    _logger.LogDebug("Not updating LastOnlineAuthAtUtc - no valid access token present");
                }

                await userRepository.AddOrUpdateAsync(localUser, ct);

                _logger.LogInformation("Synced user to SQLite from SQL Server: {User} ({UserGuid})", 
                    VelveNo.Core.Diagnostics.PiiMask.MaskUserName(username), userGuid);

                // Initialize default settings for new user
                await settingsService.InitializeDefaultsAsync(evt.UserId, ct);

                _logger.LogInformation("Default settings ensured for {UserGuid}", userGuid);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("User persistence cancelled for {UserId}", evt.UserId);
            }
            catch (Exception ex)
            {
                // Log error but don't fail the login - user can still use app in degraded mode
                _logger.LogError(
                    ex,
                    "Failed to persist user / initialize settings for {UserId}",
                    evt.UserId);
            }
        }
        else
        {
            // API didn't return user data (so CanPromote=false)
            // This means user logged in via Firebase-only fallback
            // Don't create SQLite user here - user will exist after next successful API login
            _logger.LogWarning("No API user data available - skipping SQLite persistence (degraded mode)");
            _logger.LogWarning("User will need to be created in SQL Server first before syncing to SQLite");
        }
    }

    /// <summary>
    /// Ends offline eligibility for a user whose sign-out could not be applied immediately.
    /// </summary>
    /// <remarks>
    /// The runtime gate already refuses the session on a restart (no refresh token under current
    /// policy), so this is hygiene - but it is hygiene that must not be lost. The event is
    /// recorded here in the revocation ledger, and the clear is then attempted against whatever
    /// reachability the database has right now. If the database is down the attempt is retried
    /// in the background and again when the database next opens.
    /// </remarks>
    private async Task OnUserLoggedOutAsync(UserLoggedOutEvent evt, CancellationToken ct)
    {
        _logger.LogInformation("User {UserId} logged out at {AtUtc}", evt.UserId, evt.LoggedOutAtUtc);

        // Queue order is sign-out order. A queue this user signed into after signing out
        // writes them a fresh timestamp; appending the sign-out after that would write an
        // older one back on top and end an eligibility the user never ended.
        _replayWhenDbReady.Clear();

        // Recorded before any database check so the revocation survives even when applying it is
        // impossible now.
        _revocations.Record(evt.UserId, _clock.UtcNow);
        await ApplyPendingRevocationsAsync(ct);
    }

    /// <summary>
    /// Attempts to apply every pending sign-out revocation. Safe to call with nothing pending,
    /// while the database is down and while another application is in progress: when the
    /// database cannot be reached the ledger keeps its queue and nothing else changes.
    /// </summary>
    private async Task ApplyPendingRevocationsAsync(CancellationToken ct)
    {
        if (!_revocations.HasPending)
        {
            return;
        }

        // Checked against the database gate, not merely against a reachable file: the database is
        // the only place eligibility exists.
        if (_databaseGate.Snapshot.State != DatabaseGateState.Ready)
        {
            _logger.LogWarning(
                "Offline-eligibility reset on sign-out is pending - database gate is {State}; it is written when the database opens",
                _databaseGate.Snapshot.State);
            return;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var userRepository = scope.ServiceProvider.GetRequiredService<ILocalUserRepository>();
            await _revocations.ApplyAsync(userRepository, ct);
            // A success resets the backoff so the next failure starts again from the initial
            // delay.
            _revocationRetryDelay = InitialRevocationRetryDelay;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || _stopping.IsCancellationRequested)
        {
            // Application was cancelled, not failed; the queue is still pending.
            _logger.LogWarning("Offline-eligibility reset on sign-out cancelled; it stays pending");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to end offline eligibility on sign-out; it stays pending and is retried");
            ScheduleRevocationRetry();
        }
    }

    /// <summary>
    /// Attempts to drain the ledger as soon as the database opens, and after each transition back
    /// to it. Pending state is expected here: with offline eligibility now requiring a live
    /// refresh token, a user signed out while the database was unavailable would otherwise be
    /// presumed eligible on the next sign-in - an offline session they had already ended.
    /// </summary>
    private void OnDatabaseGateChanged()
    {
        if (_stopping.IsCancellationRequested
            || _databaseGate.Snapshot.State != DatabaseGateState.Ready
            || !_revocations.HasPending)
        {
            return;
        }

        // Runs fire-and-forget because the gate event handler is synchronous; the stopping token
        // ends it on shutdown.
        SafeVoid.Run(() => ApplyPendingRevocationsAsync(_stopping.Token), _logger, nameof(OnDatabaseGateChanged));
    }

    /// <summary>
    /// Retries the pending revocations after a growing delay, bounded by
    /// <see cref="MaxRevocationRetryDelay"/>. Only one retry is scheduled at a time.
    /// </summary>
    private void ScheduleRevocationRetry()
    {
        if (_stopping.IsCancellationRequested
            || Interlocked.Exchange(ref _revocationRetryScheduled, 1) == 1)
        {
            return;
        }

        // The delay field starts at zero until the first success or retry sets it.
        if (_revocationRetryDelay <= TimeSpan.Zero)
        {
            _revocationRetryDelay = InitialRevocationRetryDelay;
        }

        var delay = _revocationRetryDelay;
        // Doubling with the default 15 s gives 15, 30, 60, 120, 240, then stays at 300 s.
        _revocationRetryDelay = TimeSpan.FromTicks(
            Math.Min(delay.Ticks * 2, MaxRevocationRetryDelay.Ticks));

        // Captured before the delay so the retry ends when this handler stops.
        var stopping = _stopping.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, stopping);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            finally
            {
                // Cleared before the apply so a failure inside that apply can schedule the next
                // retry.
                Interlocked.Exchange(ref _revocationRetryScheduled, 0);
            }

            await ApplyPendingRevocationsAsync(stopping);
        }, CancellationToken.None);
    }

    private void StopRevocationWork()
    {
        if (_gateSubscribed)
        {
            _databaseGate.StateChanged -= OnDatabaseGateChanged;
            _gateSubscribed = false;
        }

        if (!_stopping.IsCancellationRequested)
        {
            // Guarded so repeated Stop and Dispose calls cancel once; Dispose then disposes the
            // source.
            _stopping.Cancel();
        }
    }

    public void Dispose()
    {
        _authSubscription?.Dispose();
        _logoutSubscription?.Dispose();
        _replayWhenDbReady.Dispose();
        StopRevocationWork();
        _stopping.Dispose();
    }
}
