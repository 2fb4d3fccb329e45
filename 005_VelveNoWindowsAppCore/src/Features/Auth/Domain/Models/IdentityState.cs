namespace VelveNo.WindowsApp.Core.Features.Auth.Domain.Models;

/// <summary>
/// Coarse identity state, decoupled from <c>IsTokenExpired</c> /
/// <c>IsTokenExpiredOrExpiring</c>. Cached identity survives transient local
/// clock or internet trouble; only an explicit revocation (remote sign-out,
/// tenant ban, deleted account) clears it.
/// </summary>
public enum IdentityState
{
    Unauthenticated,
    /// <summary>
    /// Usable only while the session is valid; otherwise the identity drops to cached rather than
    /// being cleared.
    /// </summary>
    SignedIn_Usable,      // valid session, account context
    /// <summary>
    /// Cached state covers both session modes and still carries an identity.
    /// </summary>
    SignedIn_Cached,      // session in any mode, account context may be stale/unreachable
    /// <summary>The gate policy's name for the unauthenticated state.</summary>
    SignedOut = Unauthenticated,
}

/// <summary>
/// Two fundamentally different session shapes the user can be in:
/// a real signed-in session with account context (OnlineSession), or a
/// locally-permitted session against a previously-known account while
/// the API is unreachable (OfflineSession).
/// </summary>
public enum SessionMode
{
    OnlineSession,
    OfflineSession,
}
