/*
 * A user's session on a surface, with optional device, OS and browser details, creation and
 * last-activity times, and a revocation time.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class UserSession
{
    public Guid Id { get; set; }

    public int UserId { get; set; }

    public string Surface { get; set; } = null!;

    public string? DeviceName { get; set; }

    public string? OsFamily { get; set; }

    public string? OsVersion { get; set; }

    public string? Browser { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime LastActiveUtc { get; set; }

    public DateTime? RevokedAtUtc { get; set; }

    public virtual User User { get; set; } = null!;
}
