namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;

/// <summary>
/// Raised when a match file is added to the sync queue.
/// </summary>
public sealed record MatchFileAddedEvent(Guid MatchGuid, string FileRole, string LocalPath) : IDomainEvent
{
    /// <summary>
    /// Stamped in UTC when the record is created, not when it is handled; a with-expression copy
    /// keeps the original time unless set.
    /// </summary>
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}

/// <summary>
/// Raised when a match file has been uploaded to cloud storage.
/// </summary>
public sealed record FileUploadedToCloudEvent(Guid MatchGuid, string FileRole, string Checksum) : IDomainEvent
{
    /// <summary>
    /// Initialized once at construction in UTC, so copies made with with-expressions keep the
    /// upload time.
    /// </summary>
    public DateTime OccurredAt { get; init; } = DateTime.UtcNow;
}
