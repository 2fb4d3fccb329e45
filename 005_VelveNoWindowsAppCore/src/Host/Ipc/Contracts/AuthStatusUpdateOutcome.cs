namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// Outcome reported back to the WPF auth-status origin of an
/// <c>RequestAuthStatusUpdateUnaryRequest</c>. Carried verbatim onto the
/// <see cref="AuthStatusChangedEvent.Outcome"/> wire field. Mirrors
/// <c>auth_status_update_outcome</c> in <c>agent_control.proto</c>; kept in
/// sync by hand the same way <see cref="GamePhase"/> and the other wire enums
/// in this namespace are.
///
/// Reason-specificity here is what lets the WPF sign-in UI tell the operator
/// what to do next (e.g. route the user through Zitadel signin for
/// <see cref="NotRegistered"/>) instead of collapsing every failure into a
/// single boolean.
/// </summary>
public enum AuthStatusUpdateOutcome
{
    /// <summary>
    /// Numbers are wire values copied into the proto field; append new ones and never reorder or
    /// reuse them.
    /// </summary>
    Authenticated            = 0,
    SignedOut                = 1,
    NotRegistered            = 2,
    /// <summary>
    /// TokenRejected means the backend refused the token, which the UI handles differently from
    /// NotRegistered or a failed check.
    /// </summary>
    TokenRejected            = 3,
    Degraded                 = 4,
    Failed                   = 5,
    /// <summary>
    /// The registration check itself failed, so whether the user is registered is still unknown.
    /// </summary>
    RegistrationCheckFailed  = 6,
}
