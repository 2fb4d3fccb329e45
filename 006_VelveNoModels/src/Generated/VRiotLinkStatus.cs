/*
 * Riot link status per user, carrying the same account, region, scope, expiry, refresh, flag and
 * error fields as RiotLink but no row id and no tokens.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class VRiotLinkStatus
{
    public int UserId { get; set; }

    public string RiotPuuid { get; set; } = null!;

    public string? GameName { get; set; }

    public string? TagLine { get; set; }

    public string Region { get; set; } = null!;

    public string Scope { get; set; } = null!;

    public DateTime? ExpiresAtUtc { get; set; }

    public DateTime LinkedAtUtc { get; set; }

    public DateTime? LastRefreshedAtUtc { get; set; }

    public bool IsActive { get; set; }

    public bool IsRevoked { get; set; }

    public string? LastError { get; set; }

    public DateTime? LastErrorAtUtc { get; set; }
}
