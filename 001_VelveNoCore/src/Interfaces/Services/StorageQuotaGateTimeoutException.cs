namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Thrown when <see cref="IStorageQuotaService.AcquireGateAsync" /> cannot obtain a
/// user's quota-gate transaction lock within its timeout — a bounded wait that fails
/// rather than queueing indefinitely behind a slow or wedged gate holder.
///
/// <para>Callers turn this into a clean, retriable response (an HTTP 503) instead of a
/// 500: it signals that mutation work for this user is temporarily stuck, not that the
/// request itself was malformed or too large.</para>
/// </summary>
public sealed class StorageQuotaGateTimeoutException : Exception
{
    /// <summary>
    /// The message rounds the timeout to whole seconds, so 1.5s shows as "2s"; Timeout keeps the
    /// exact value.
    /// </summary>
    public StorageQuotaGateTimeoutException(int userId, TimeSpan timeout)
        : base($"Storage quota gate for UserId={userId} could not be acquired within {timeout.TotalSeconds:0}s")
    {
        UserId = userId;
        Timeout = timeout;
    }

    /// <summary>
    /// These are exposed so a handler can build the retriable response without parsing the message.
    /// </summary>
    public int UserId { get; }
    public TimeSpan Timeout { get; }
}
