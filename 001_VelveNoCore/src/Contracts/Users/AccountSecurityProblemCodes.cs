namespace VelveNo.Core.Contracts.Users;

/// <summary>
/// Problem+json <c>code</c> values for the sensitive account mutations. The frontend keys its failure
/// handling off <c>code</c> rather than the HTTP status, because the reauth gate legitimately answers
/// 401 — which the API client otherwise treats as a stale session to refresh. They are the same
/// strings the gate already emitted inline; naming them turns "the frontend must agree" from a comment
/// into a compiled reference.
/// </summary>
public static class AccountSecurityProblemCodes
{
    /// <summary>
    /// Every value here is a wire contract the frontend switches on, so renaming a string breaks
    /// its failure handling even though this file still compiles.
    /// </summary>
    public const string ReauthenticationRequired = "reauthentication_required";
    public const string ReauthenticationMismatch = "reauthentication_mismatch";
    public const string PasswordInvalid = "password_invalid";
    public const string PasswordNotChanged = "password_not_changed";
    public const string EmailInvalid = "email_invalid";
    public const string EmailUnchanged = "email_unchanged";
    public const string EmailTaken = "email_taken";
    public const string EmailChangeThrottled = "email_change_throttled";
    public const string EmailChangeNotSent = "email_change_not_sent";
    public const string EmailChangeNotPending = "email_change_not_pending";
    /// <summary>
    /// The three link codes share the "email_change_link_" prefix while the constant names drop it;
    /// the string, not the member name, is what reaches the client.
    /// </summary>
    public const string LinkInvalid = "email_change_link_invalid";
    public const string LinkExpired = "email_change_link_expired";
    public const string LinkUsed = "email_change_link_used";
    /// <summary>
    /// A catch-all for the email-change flow. The more specific codes above let the client word the
    /// message itself.
    /// </summary>
    public const string EmailChangeFailed = "email_change_failed";
}
