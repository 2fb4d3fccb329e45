namespace VelveNo.Core.Contracts.Users;

/// <summary>
/// Problem+json <c>code</c> values for the staged account-deletion flow. The frontend
/// keys off these rather than the HTTP status — the reauth gate legitimately answers 401, which the
/// API client otherwise treats as a stale session. The strings match the already-shipped
/// <see cref="AccountSecurityProblemCodes"/> gate, now named once so a new delete surface cannot drift.
/// </summary>
public static class DeleteAccountProblemCodes
{
    /// <summary>
    /// Same string as AccountSecurityProblemCodes.ReauthenticationRequired. Both classes must keep
    /// the same literal so one client handler covers both surfaces.
    /// </summary>
    public const string ReauthenticationRequired = "reauthentication_required";
    /// <summary>
    /// Must stay equal to AccountSecurityProblemCodes.ReauthenticationMismatch, for the same
    /// reason.
    /// </summary>
    public const string ReauthenticationMismatch = "reauthentication_mismatch";

    /// <summary>No active deletion exists — the history / hard-delete / stored-IP-transition surfaces.</summary>
    public const string NotStarted = "deletion_not_started";
}
