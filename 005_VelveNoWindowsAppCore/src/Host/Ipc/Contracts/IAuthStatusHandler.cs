namespace VelveNo.WindowsApp.Core.Host.Ipc.Contracts;

/// <summary>
/// Handles sign-in changes pushed from the WPF and reports a typed outcome to it.
/// </summary>
public interface IAuthStatusHandler
{
    /// <summary>
    /// With isAuthenticated false, the user and token arguments are expected to be null; the return
    /// value goes back to the UI without change.
    /// </summary>
    Task<AuthStatusUpdateOutcome> HandleAuthStatusUpdate(
        Boolean isAuthenticated,
        String? userId,
        String? accessToken,
        String? refreshToken,
        DateTime? accessTokenExpiresAtUtc = null
    );

    /// <summary>
    /// Called when the WPF registration flow succeeds for a user that this agent
    /// previously answered <see cref="AuthStatusUpdateOutcome.NotRegistered"/> for.
    /// Lifts the cached gate and fires the recovery bootstrap (<c>HandleLoginStateChanged</c>)
    /// that should have run at auth time, storing the definitive outcome for later replay.
    /// </summary>
    void NotifyUserRegistrationCompleted(string userId);
}
