namespace VelveNo.WindowsApp.Core.Host.Ipc.Auth;

/// <summary>
/// Supplies the short-lived Access JWT the agent presents to the backend, handling
/// proactive refresh and reactive refresh-on-401.
///
/// The token it returns must never be written to log output: the JWT is a bearer
/// credential, and the log pipeline forwards what it writes.
/// </summary>
public interface IAccessTokenSource
{
    /// <summary>
    /// Accepts a fresh Access token pushed from the WPF sign-in flow and caches its
    /// expiry so <see cref="GetAsync"/> doesn't have to decode the JWT itself.
    /// </summary>
    void UpdatePushed(string token, DateTime expiresAtUtc, string userId = null);

    /// <summary>
    /// Returns the identity a token belongs to, which lets callers compare tokens without logging
    /// them.
    /// </summary>
    string IdentityOf(string token);

    /// <summary>
    /// Returns a usable Access token, refreshing proactively if the cached copy is
    /// close to expiry. Callers should treat this as the normal "give me a token"
    /// entry point.
    /// </summary>
    Task<(string token, DateTime expiresAtUtc)> GetAsync(CancellationToken ct = default);

    /// <summary>Returns the cached token without any refresh attempt — used by
    /// gRPC-side interceptors that must not block on the backend.</summary>
    (string token, DateTime expiresAtUtc)? Peek();

    /// <summary>
    /// Forces a refresh ignoring the proactive window. Optionally caller passes the
    /// token the backend just rejected so two concurrent callers can coalesce on a
    /// single round-trip — the second one sees a different current token and can
    /// short-circuit.
    /// </summary>
    Task<(string token, DateTime expiresAtUtc)> RefreshAsync(
        string rejectedToken = null,
        CancellationToken ct = default);

    /// <summary>Clears the cached token after a sign-out.</summary>
    void Clear();
}
