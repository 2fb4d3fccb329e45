using System;

namespace VelveNo.WindowsApp.Data.Models;

/// <summary>
/// One outbox entry waiting to be sent to the cloud (table SyncQueue).
/// </summary>
public class LocalSyncOperation
{
    public Guid Id { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public Guid? CorrelationGuid { get; set; }
    public DateTime CreatedAt { get; set; }
    public int RetryCount { get; set; }
    public DateTime? LastAttemptAt { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// LeaseOwner, LeaseUntil, NextAttemptAt and OwnerLocalUserId have no column in the
    /// InitialCreate baseline table.
    /// </summary>
    public string? LeaseOwner { get; set; }
    public DateTime? LeaseUntil { get; set; }
    public DateTime? NextAttemptAt { get; set; }
    public int? OwnerLocalUserId { get; set; }
}
