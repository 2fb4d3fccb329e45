using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;

/// <summary>
/// The single place that answers "what identity are we operating under?". All
/// other components — the outbox, UserContext, sign-in UI, the API client, and
/// the startup path — route through this instead of deciding on their own from
/// <c>IsTokenExpired</c>/<c>IsTokenExpiredOrExpiring</c>.
///
/// Identity state is decoupled from token liveness: cached identity survives
/// transient local-clock or internet trouble, and is only cleared on an
/// explicit revocation (remote sign-out observed while online), or an
/// explicit local "clear cached identity" action.
/// </summary>
public interface IIdentityContext
{
    /// <summary>
    /// The identity state can stay SignedIn_Cached while the session mode is offline, so read the
    /// two separately.
    /// </summary>
    IdentityState IdentityState { get; }
    SessionMode SessionMode { get; }
    /// <summary>
    /// Null when no identity is loaded; callers must not assume an offline session has a GUID.
    /// </summary>
    Guid? UserGuid { get; }
    string? FirebaseUid { get; }
    /// <summary>
    /// Set only while an offline session is running; null in online mode.
    /// </summary>
    DateTimeOffset? OfflineSessionStartedAtUtc { get; }

    /// <summary>
    /// True iff this user has a previously-persisted profile that permits
    /// starting a local-only session (a LocalUsers row with IsActive=1).
    /// </summary>
    bool CanStartOfflineSession { get; }

    /// <summary>
    /// Identity and session mode change separately, so a listener for one may miss changes reported
    /// by the other.
    /// </summary>
    event EventHandler? IdentityChanged;
    event EventHandler? SessionModeChanged;

    /// <summary>
    /// Loads cached identity from the local store at startup without requiring
    /// a network round-trip. Any uncertainty about identity (missing cached
    /// account context, invalid token) results in <see cref="IdentityState.Unauthenticated"/>,
    /// never a silent offline session the user didn't start.
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Starts an <see cref="SessionMode.OfflineSession"/> for the cached user
    /// only if this machine has a prior successful online session for them
    /// (CanStartOfflineSession). Never invents a session for an unknown user.
    /// </summary>
    /// <param name="homeAccountId">The MSAL HomeAccountId this local account profile is bound to.</param>
    Task<bool> TryStartOfflineSessionAsync(string homeAccountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Called after an explicit, successful interactive sign-in (new account or
    /// re-auth from an offline session). Populates the UserGuid/FirebaseUid,
    /// persists the offline identity cache, and upgrades to OnlineSession.
    /// </summary>
    Task UpgradeToOnlineSessionAsync(AuthenticatedUser user, CancellationToken cancellationToken = default);

    /// <summary>
    /// Clears cached identity. Only called from an observed remote revocation
    /// or an explicit user action — never from a transient local-clock/refresh
    /// failure.
    /// </summary>
    Task ClearIdentityAsync(CancellationToken cancellationToken = default);
}
