using System;
using System.Collections.Generic;

namespace VelveNo.WindowsApp.Data.Models;

/// <summary>
/// A signed-in user known to this machine (table LocalUsers), keyed for the cloud by UserGuid.
/// </summary>
public class LocalUser
{
    public int Id { get; set; }
    public Guid UserGuid { get; set; }
    public string? FirebaseUid { get; set; }
    public string? Username { get; set; }
    public string? Email { get; set; }
    public string? CachedDisplayName { get; set; }
    public string? CachedEmail { get; set; }
    public string? HomeAccountId { get; set; }
    public string? TenantId { get; set; }
    public DateTime? LastLogin { get; set; }
    public DateTimeOffset? LastOnlineAuthAtUtc { get; set; }
    public byte[]? OfflineSessionProof { get; set; }
    public string? LastMatchSyncCursor { get; set; }

    // Navigation property
    public virtual ICollection<LocalMatch> Matches { get; set; } = new List<LocalMatch>();
}
