/*
 * Mutable queue row for a pending job. It holds the job's Type, its JSON payload and a status,
 * along with retry bookkeeping (count, last attempt and last error) and optional links to a
 * correlation, a match or a local user.
 */
namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;

public sealed class OutboxEntry
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Type { get; set; } = string.Empty;

    public string PayloadJson { get; set; } = string.Empty;

    public OutboxStatus Status { get; set; }

    public Guid? CorrelationGuid { get; set; }

    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public int RetryCount { get; set; }

    public DateTime? LastAttemptAt { get; set; }

    public string? LastError { get; set; }

    public Guid? MatchGuid { get; set; }

    /// <summary>
    /// The local user a non-match job was queued for.
    /// </summary>
    public int? OwnerLocalUserId { get; set; }
}
