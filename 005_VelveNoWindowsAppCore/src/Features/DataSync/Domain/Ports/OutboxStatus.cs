namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

/// <summary>
/// Processing state of an outbox entry.
/// </summary>
public enum OutboxStatus
{
    /// <summary>
    /// Pending and Processing are live; Succeeded and Rejected end the entry; the blocked states
    /// wait for quota or login.
    /// </summary>
    Pending,
    Processing,
    Succeeded,
    Failed,
    QuotaBlocked,
    AuthBlocked,
    Rejected,
    /// <summary>Read only, never stored: a Processing entry whose lease ran out, so its worker is gone.</summary>
    Stuck
}
