namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Thrown when an account deletion could not be started.
/// </summary>
public sealed class AccountDeletionNotStartedException : Exception
{
    /// <summary>
    /// The reason is prefixed into the message; an inner exception may be passed on when one caused
    /// the failure.
    /// </summary>
    public AccountDeletionNotStartedException(string reason, Exception? innerException = null)
        : base($"Account deletion not started: {reason}", innerException)
    {
    }
}
