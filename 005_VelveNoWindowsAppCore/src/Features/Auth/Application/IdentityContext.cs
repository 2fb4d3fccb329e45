/*
 * Holds the app's current identity (state, session mode, user GUID, Firebase UID, home account id
 * and timestamps) and moves it between Unauthenticated, SignedIn_Cached and SignedIn_Usable.
 * InitializeAsync first tries silent authentication, which leads to an online session. If that
 * fails, it falls back to the most recently authenticated cached local user whose last online
 * sign-in is within OfflineSession:MaxAgeDays. TryStartOfflineSessionAsync starts an offline
 * session for one given account, and both offline paths first apply any pending sign-out
 * revocations. Every transition writes all fields inside one lock and raises the change events
 * only after leaving it, and each operation resolves ILocalUserRepository from its own DI scope.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Core.Features.SyncStorage.Interfaces;
using VelveNo.WindowsApp.Core.Shared;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.WindowsApp.Core.Features.Auth.Application
{
    /// <summary>
    /// Runtime implementation of IIdentityContext.
    /// Manages identity state and session mode based on authentication and connectivity.
    /// </summary>
    public class IdentityContext : IIdentityContext
    {
        /// <summary>
        /// Each operation creates and disposes its own scope, so the repository it resolves is used
        /// only for that one call.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;
        private readonly IAuthenticationProvider _authProvider;
        private readonly IConfiguration _configuration;
        private readonly IOfflineRevocationLedger _revocations;
        private readonly ILogger<IdentityContext> _logger;
        /// <summary>
        /// InitializeAsync does work only while the state is still Unauthenticated.
        /// </summary>
        private IdentityState _identityState = IdentityState.Unauthenticated;
        /// <summary>
        /// Guards every mutable identity field. Each getter reads one field under it, so two
        /// separate getter calls can observe values from different transitions.
        /// </summary>
        private readonly object _lock = new();

        /// <summary>
        /// Also the mode while Unauthenticated, since SetUnauthenticated resets to it. Session mode
        /// alone does not show whether anyone is signed in.
        /// </summary>
        private SessionMode _sessionMode = SessionMode.OfflineSession;
        public SessionMode SessionMode
        {
            get
            {
                lock (_lock)
                {
                    return _sessionMode;
                }
            }
        }

        private Guid? _userGuid;
        private string? _homeAccountId;
        private string? _firebaseUid;
        /// <summary>
        /// Anchor for the offline time-to-live check in CanStartOfflineSession; it has no public
        /// getter.
        /// </summary>
        private DateTimeOffset? _lastOnlineAuthAt;
        /// <summary>
        /// Set only when an offline session starts; online sessions and sign-out clear it.
        /// </summary>
        private DateTimeOffset? _offlineSessionStartedAt;

        public IdentityContext(
            IServiceScopeFactory scopeFactory,
            IAuthenticationProvider authProvider,
            IConfiguration configuration,
            IOfflineRevocationLedger revocations,
            ILogger<IdentityContext> logger)
        {
            _scopeFactory = scopeFactory ?? throw new ArgumentNullException(nameof(scopeFactory));
            _authProvider = authProvider ?? throw new ArgumentNullException(nameof(authProvider));
            _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            _revocations = revocations ?? throw new ArgumentNullException(nameof(revocations));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public IdentityState IdentityState
        {
            get
            {
                lock (_lock)
                {
                    return _identityState;
                }
            }
        }

        public Guid? UserGuid
        {
            get
            {
                lock (_lock)
                {
                    return _userGuid;
                }
            }
        }

        public string? FirebaseUid
        {
            get
            {
                lock (_lock)
                {
                    return _firebaseUid;
                }
            }
        }

        public DateTimeOffset? OfflineSessionStartedAtUtc
        {
            get
            {
                lock (_lock)
                {
                    return _offlineSessionStartedAt;
                }
            }
        }

        /// <summary>
        /// True only while already in SignedIn_Cached with a recorded online sign-in no older than
        /// MaxAgeDays, so it returns false while Unauthenticated. TryStartOfflineSessionAsync does
        /// its own age check and does not consult this.
        /// </summary>
        public bool CanStartOfflineSession
        {
            get
            {
                lock (_lock)
                {
                    if (_identityState != IdentityState.SignedIn_Cached)
                        return false;

                    if (!_lastOnlineAuthAt.HasValue)
                        return false;

                    // Read from configuration on each call, with 14 days as the default when the
                    // key is absent. Example: a last online sign-in 10 days ago gives true, and 15
                    // days ago gives false.
                    var maxDays = _configuration.GetValue<int>("OfflineSession:MaxAgeDays", 14);
                    var age = DateTimeOffset.UtcNow - _lastOnlineAuthAt.Value;
                    // The boundary is inclusive, so an age of exactly maxDays still qualifies.
                    return age <= TimeSpan.FromDays(maxDays);
                }
            }
        }

        /// <summary>
        /// Both events are raised synchronously on the thread that made the change, after the lock
        /// is released.
        /// </summary>
        public event EventHandler? IdentityChanged;
        public event EventHandler? SessionModeChanged;

        /// <summary>
        /// Initialize identity on app startup.
        /// Checks authentication state and determines session mode.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken = default)
        {
            // No-op if identity is already established
            if (IdentityState != IdentityState.Unauthenticated)
            {
                // This check and the later writes are not under one lock. CheckCachedAccountAsync
                // re-checks the state under the lock before applying a cached identity.
                _logger.LogDebug("Identity already established ({State}) - skipping identity initialization", IdentityState);
                return;
            }

            // Every exception is logged and swallowed, so callers never see a failure; the
            // identity simply stays as it was.
            try
            {
                _logger.LogInformation("Initializing identity context");

                // Try to authenticate silently first
                var silentAuthResult = await _authProvider.TryAuthenticateSilentlyAsync(cancellationToken);
                // A successful result with a null value counts as failure and falls through to the
                // cached-account path.
                if (silentAuthResult.IsSuccess && silentAuthResult.Value != null)
                {
                    await SetOnlineSessionAsync(silentAuthResult.Value, cancellationToken);
                    return;
                }

                // Check for cached account
                await CheckCachedAccountAsync(cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to initialize identity context");
            }
        }

        /// <summary>
        /// Start an offline session with a cached identity.
        /// </summary>
        public async Task<bool> TryStartOfflineSessionAsync(string homeAccountId, CancellationToken cancellationToken = default)
        {
            // A null or empty id returns false without logging.
            if (string.IsNullOrEmpty(homeAccountId))
                return false;

            try
            {
                using var scope = _scopeFactory.CreateScope();
                var userRepo = scope.ServiceProvider.GetRequiredService<ILocalUserRepository>();

                // A sign-out that could not be written earlier is applied before any offline session starts.
                if (!await TryApplyPendingSignOutsAsync(userRepo, cancellationToken))
                    return false;

                // Scans every local user with ordinal equality on HomeAccountId; if several match,
                // the first one returned by the repository wins.
                var users = await userRepo.GetAllAsync(cancellationToken);
                var user = users.FirstOrDefault(u => u.HomeAccountId == homeAccountId);

                if (user == null)
                {
                    _logger.LogWarning("No cached user found for HomeAccountId: {HomeAccountId}", homeAccountId);
                    return false;
                }

                // Without a recorded online sign-in there is nothing to measure the age against,
                // so the offline session is refused.
                if (!user.LastOnlineAuthAtUtc.HasValue)
                {
                    _logger.LogWarning("User has no recorded online authentication");
                    return false;
                }

                // Check TTL
                var maxDays = _configuration.GetValue<int>("OfflineSession:MaxAgeDays", 14);
                // Example: with the default 14 days, an age of 14.5 days is refused, while exactly
                // 14 days is allowed.
                var age = DateTimeOffset.UtcNow - user.LastOnlineAuthAtUtc.Value;
                if (age > TimeSpan.FromDays(maxDays))
                {
                    _logger.LogWarning("Offline session TTL expired. Last auth: {LastAuth}, Age: {Age} days",
                        user.LastOnlineAuthAtUtc, age.TotalDays);
                    return false;
                }

                // Check strict device binding if enabled
                var strictBinding = _configuration.GetValue<bool>("OfflineSession:StrictDeviceBinding", true);
                // The proof is checked only when strict binding is on (the default) and a proof is
                // stored. A user whose proof is null passes this step even under strict binding.
                if (strictBinding && user.OfflineSessionProof != null)
                {
                    // The stored timestamp must match the one sealed in the proof exactly,
                    // including its offset.
                    var isValid = ValidateOfflineSessionProof(user.OfflineSessionProof, homeAccountId, user.LastOnlineAuthAtUtc.Value);
                    if (!isValid)
                    {
                        _logger.LogWarning("Offline session proof validation failed");
                        return false;
                    }
                }

                // All fields change together so readers never see a half-applied identity.
                lock (_lock)
                {
                    _identityState = IdentityState.SignedIn_Cached;
                    _sessionMode = SessionMode.OfflineSession;
                    _userGuid = user.UserGuid;
                    _homeAccountId = homeAccountId;
                    // When the cached user has no FirebaseUid, the home account id is used in its
                    // place.
                    _firebaseUid = user.FirebaseUid ?? homeAccountId;
                    _lastOnlineAuthAt = user.LastOnlineAuthAtUtc;
                    _offlineSessionStartedAt = DateTimeOffset.UtcNow;
                }

                _logger.LogInformation(
                    "Started offline session for user {UserGuid}. Last online: {LastOnline}",
                    user.UserGuid,
                    user.LastOnlineAuthAtUtc);

                // Both events are raised unconditionally, even if the context was already in
                // SignedIn_Cached and OfflineSession.
                RaiseIdentityChanged();
                RaiseSessionModeChanged();
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to start offline session");
                return false;
            }
        }

        /// <summary>
        /// Upgrade from offline to online session.
        /// </summary>
        public async Task UpgradeToOnlineSessionAsync(AuthenticatedUser user, CancellationToken cancellationToken = default)
        {
            if (user == null)
                throw new ArgumentNullException(nameof(user));

            // SetOnlineSessionAsync catches and logs its own exceptions, so this method throws
            // only for a null user.
            await SetOnlineSessionAsync(user, cancellationToken);
            _logger.LogInformation("Upgraded from offline to online session for user {UserGuid}", _userGuid);
        }

        /// <summary>
        /// Clear all identity (sign-out scenario).
        /// </summary>
        public Task ClearIdentityAsync(CancellationToken cancellationToken = default)
        {
            // Only in-memory state is cleared here; neither the repository nor the revocation
            // ledger is touched.
            SetUnauthenticated();
            return Task.CompletedTask;
        }

        #region Private Helpers

        /// <summary>
        /// Resolves a canonical user GUID for the authenticated user, then switches to
        /// SignedIn_Usable and OnlineSession.
        /// </summary>
        private async Task SetOnlineSessionAsync(AuthenticatedUser user, CancellationToken cancellationToken)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var userRepo = scope.ServiceProvider.GetRequiredService<ILocalUserRepository>();

                // Priority 1: Try to parse UserId as a GUID directly
                Guid userGuid;
                LocalUser? localUser = null;

                // If UserId already parses as a GUID, the local user is looked up by it directly.
                if (Guid.TryParse(user.UserId, out userGuid))
                {
                    // UserId is already a valid GUID, use as-is
                    localUser = await userRepo.GetAsync(userGuid, cancellationToken);
                }

                // Priority 2: If null, look the user up by FirebaseUid to find the canonical GUID
                if (localUser == null)
                {
                    // Falls back to a full scan matching FirebaseUid against UserId. This covers a
                    // non-GUID UserId, or a GUID with no row.
                    var users = await userRepo.GetAllAsync(cancellationToken);
                    localUser = users.FirstOrDefault(u => u.FirebaseUid == user.UserId);
                }

                // Priority 3: If found, use the canonical user_guid from SQLite
                if (localUser != null)
                {
                    // A stored row's GUID takes precedence over anything derived from UserId.
                    userGuid = localUser.UserGuid;
                    _logger.LogDebug(
                        "Retrieved canonical UserGuid {UserGuid} from SQLite for FirebaseUid {FirebaseUid}",
                        userGuid,
                        user.UserId);
                }
                else
                {
                    // Priority 4: Fall back to a GUID generated from the Firebase UID
                    userGuid = FirebaseUidConverter.ToGuid(user.UserId);
                    // With no local row, the GUID comes from FirebaseUidConverter and
                    // _homeAccountId ends up null.
                    _logger.LogWarning(
                        "User not found in SQLite - using fallback GUID generation. " +
                        "This may indicate UserPersistenceEventHandler hasn't synced yet. " +
                        "FirebaseUid={FirebaseUid}, GeneratedGuid={GeneratedGuid}",
                        user.UserId,
                        userGuid);
                }

                // Read before the lock and compared afterwards to decide which events to raise.
                var oldState = _identityState;
                var oldMode = _sessionMode;

                lock (_lock)
                {
                    // An online sign-in proves identity now, so the session is usable right away.
                    _identityState = IdentityState.SignedIn_Usable;

                    // Upgrading from an offline session, for example, changes both state and mode,
                    // so both events fire below.
                    _sessionMode = SessionMode.OnlineSession;
                    _userGuid = userGuid;
                    _homeAccountId = localUser?.HomeAccountId;
                    _firebaseUid = localUser?.FirebaseUid ?? user.UserId;
                    // A stored timestamp is kept as-is rather than replaced with the current time;
                    // only a missing row or missing timestamp yields now.
                    _lastOnlineAuthAt = localUser?.LastOnlineAuthAtUtc ?? DateTimeOffset.UtcNow;
                    _offlineSessionStartedAt = null;
                }

                // Events fire only on a change of state or mode. A second online sign-in for a
                // different user raises neither event.
                if (oldState != _identityState)
                    RaiseIdentityChanged();

                if (oldMode != _sessionMode)
                    RaiseSessionModeChanged();

                _logger.LogInformation("Set online session for user {UserGuid} (FirebaseUid: {FirebaseUid})", userGuid, user.UserId);
            }
            catch (Exception ex)
            {
                // If the repository throws before the lock, the previous identity is left
                // untouched.
                _logger.LogError(ex, "Failed to set online session");
            }
        }

        private async Task CheckCachedAccountAsync(CancellationToken cancellationToken)
        {
            try
            {
                using var scope = _scopeFactory.CreateScope();
                var userRepo = scope.ServiceProvider.GetRequiredService<ILocalUserRepository>();

                // If pending sign-outs cannot be applied, the context stays Unauthenticated.
                if (!await TryApplyPendingSignOutsAsync(userRepo, cancellationToken))
                    return;

                var users = await userRepo.GetAllAsync(cancellationToken);
                // Only users with a home account id and a recorded online sign-in qualify; the
                // newest sign-in wins.
                var mostRecent = users
                    .Where(u => !string.IsNullOrEmpty(u.HomeAccountId) && u.LastOnlineAuthAtUtc.HasValue)
                    .OrderByDescending(u => u.LastOnlineAuthAtUtc!.Value)
                    .FirstOrDefault();

                if (mostRecent == null)
                {
                    _logger.LogInformation("No cached account eligible for an offline session");
                    return;
                }

                var maxDays = _configuration.GetValue<int>("OfflineSession:MaxAgeDays", 14);
                var age = DateTimeOffset.UtcNow - mostRecent.LastOnlineAuthAtUtc!.Value;

                // This uses the same inclusive MaxAgeDays limit as the other offline checks.
                if (age <= TimeSpan.FromDays(maxDays))
                {
                    var wasUnauthenticated = false;
                    lock (_lock)
                    {
                        // Never overwrite an identity that concurrent online-auth has already
                        // established - the silent offline default must only apply when no one
                        // signed in online first.
                        wasUnauthenticated = _identityState == IdentityState.Unauthenticated;
                        if (wasUnauthenticated)
                        {
                            _identityState = IdentityState.SignedIn_Cached;
                            _sessionMode = SessionMode.OfflineSession;
                            _userGuid = mostRecent.UserGuid;
                            _homeAccountId = mostRecent.HomeAccountId;
                            // The null-forgiving operator is backed by the filter above, which
                            // excludes empty home account ids.
                            _firebaseUid = mostRecent.FirebaseUid ?? mostRecent.HomeAccountId!;
                            _lastOnlineAuthAt = mostRecent.LastOnlineAuthAtUtc;
                            _offlineSessionStartedAt = DateTimeOffset.UtcNow;
                        }
                    }

                    if (!wasUnauthenticated)
                    {
                        _logger.LogDebug("An online sign-in landed first - not starting an offline session");
                        return;
                    }

                    _logger.LogInformation(
                        "Started offline session for cached account {UserGuid} (last online sign-in {LastOnline:O})",
                        mostRecent.UserGuid,
                        mostRecent.LastOnlineAuthAtUtc);
                    // Only IdentityChanged is raised, because every path into Unauthenticated
                    // already sets OfflineSession, so the mode does not change.
                    RaiseIdentityChanged();
                }
                else
                {
                    // An expired cached account leaves the context Unauthenticated; nothing is
                    // deleted.
                    _logger.LogInformation("Cached account expired for offline use. Age: {Days} days", age.TotalDays);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to check cached account");
            }
        }

        /// <summary>
        /// Applies revocations that could not be written at sign-out, so the offline-session
        /// decision never runs against an account that has actually been signed out.
        /// </summary>
        /// <returns>True once nothing is pending - either never was, or it just applied.</returns>
        private async Task<bool> TryApplyPendingSignOutsAsync(ILocalUserRepository userRepo, CancellationToken cancellationToken)
        {
            // Fast path: with nothing pending, the repository is not touched.
            if (!_revocations.HasPending)
                return true;

            try
            {
                // The ledger writes through the caller's scoped repository.
                await _revocations.ApplyAsync(userRepo, cancellationToken);
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogWarning(ex, "A sign-out could not be written yet - not starting an offline session");
                return false;
            }
        }

        private void SetUnauthenticated()
        {
            // Read before taking the lock; only used to decide whether an event is due.
            var oldState = _identityState;
            lock (_lock)
            {
                _identityState = IdentityState.Unauthenticated;
                _sessionMode = SessionMode.OfflineSession;
                _userGuid = null;
                _homeAccountId = null;
                _firebaseUid = null;
                _lastOnlineAuthAt = null;
                _offlineSessionStartedAt = null;
            }

            // No SessionModeChanged is raised, even when the mode moves from OnlineSession back to
            // OfflineSession.
            if (oldState != IdentityState.Unauthenticated)
                RaiseIdentityChanged();
        }

        private bool ValidateOfflineSessionProof(byte[] proof, string homeAccountId, DateTimeOffset lastOnlineAuthAt)
        {
            try
            {
                // The proof holds (homeAccountId|lastOnlineAuthAt), protected for the current user
                var decryptedProof = ProtectedData.Unprotect(proof, null, DataProtectionScope.CurrentUser);
                var proofString = Encoding.UTF8.GetString(decryptedProof);
                // The round-trip "O" format includes fractional seconds and offset, so both
                // timestamps must be identical to match.
                var expectedProof = $"{homeAccountId}|{lastOnlineAuthAt:O}";
                // Ordinal, case-sensitive string comparison.
                return proofString == expectedProof;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to validate offline session proof");
                return false;
            }
        }

        private void RaiseIdentityChanged()
        {
            // Handlers run synchronously; an exception thrown by one propagates into the calling
            // method's catch after the state has already changed.
            IdentityChanged?.Invoke(this, EventArgs.Empty);
        }

        private void RaiseSessionModeChanged()
        {
            SessionModeChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
