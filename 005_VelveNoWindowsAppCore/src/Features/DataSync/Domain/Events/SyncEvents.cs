using VelveNo.WindowsApp.Core.Features.DataSync.Domain.Ports;
using VelveNo.WindowsApp.Core.Shared.Domain;

namespace VelveNo.WindowsApp.Core.Features.DataSync.Domain.Events;

/// <summary>
/// All files of a match have synced to the cloud.
/// Distinct from <see cref="MatchFileAddedEvent"/>, which indicates queue entry creation.
/// </summary>
public sealed record MatchFilesSynced(Guid MatchGuid) : DomainEvent;

/// <summary>
/// The metadata of a match has been synced.
/// </summary>
public sealed record MatchMetadataSynced(Guid MatchGuid) : DomainEvent;

/// <summary>
/// The upload queue is held or released.
/// </summary>
public sealed record UploadHoldChanged(bool Held, UploadHoldReason Reason) : DomainEvent;

/// <summary>
/// Signals that a player explicitly wants to sync now.
/// </summary>
public sealed record SyncNowRequested() : DomainEvent;
