using System.Linq;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;
using VelveNo.WindowsApp.Core.Features.Auth.Domain.Ports;
using VelveNo.WindowsApp.Data.Models;

namespace VelveNo.WindowsApp.Core.Features.Auth.Application;

/// <summary>
/// The per-user identity of the local LocalUser row.
///
/// An ONLINE user is identified by the UID her Firebase token carries
/// (<see cref="AuthenticatedUser.UserId"/>). An OFFLINE session has NO Firebase
/// user — its anchor is her cached UserGuid. A key is "online" when the
/// user has a Firebase UID, "offline" when only the resumed UserGuid identifies
/// her; the two shapes are never mixed, so the per-user query each implies
/// (<c>WHERE FirebaseUid = @uid</c> vs <c>WHERE UserGuid = @guid</c>) can only
/// ever match rows of that kind.
/// </summary>
public sealed record LocalUserKey(string? FirebaseUid, Guid? ResumedUserGuid)
{
    /// <summary>True when the key identifies an OFFLINE session user (UserGuid, no Firebase UID).</summary>
    public bool IsOfflineSession => FirebaseUid is null;

    /// <summary>
    /// For a key that has neither value, this prints an empty UserGuid, because ResumedUserGuid is
    /// null.
    /// </summary>
    public override string ToString() => FirebaseUid is not null
        ? $"Firebase UID {FirebaseUid}"
        : $"offline-session UserGuid {ResumedUserGuid}";
}

/// <summary>
/// The one place that answers "whose row is this process operating on?" and turns that answer
/// into a LocalUser query. Handles the offline session, where there's no
/// <see cref="AuthenticatedUser"/> at all.
/// </summary>
public static class CurrentLocalUser
{
    /// <summary>The key for the current authenticated user, or null when nobody is authenticated (in an offline session <paramref name="onlineUser"/> is null but <paramref name="identity"/> holds the cached, UserGuid-anchored identity).</summary>
    public static LocalUserKey? KeyOf(AuthenticatedUser? onlineUser, IIdentityContext? identity) =>
        onlineUser is not null
            ? new LocalUserKey(FirebaseUid: onlineUser.UserId, ResumedUserGuid: null)
            : identity is { SessionMode: SessionMode.OfflineSession, IdentityState: IdentityState.SignedIn_Cached }
              && identity.UserGuid is { } userGuid
                ? new LocalUserKey(FirebaseUid: null, ResumedUserGuid: userGuid)
                : null;

    /// <summary>
    /// Restricts a LocalUser query to the row <paramref name="key"/> names — by Firebase UID when
    /// online, by UserGuid when offline.
    /// </summary>
    /// <remarks>
    /// Ordering by id is load-bearing: without an explicit OrderBy the store's natural row order
    /// decides which row FirstOrDefault() lands on.
    /// </remarks>
    public static IQueryable<LocalUser> WhereKey(this IQueryable<LocalUser> users, LocalUserKey key) =>
        (key.FirebaseUid is not null
            ? users.Where(u => u.FirebaseUid == key.FirebaseUid)
            : users.Where(u => u.UserGuid == key.ResumedUserGuid))
        .OrderBy(u => u.Id);
}
