/*
 * A user's link to a Riot account. It holds the player id, optional game name and tag, region and
 * scope, token expiry and refresh times, the last error, and active and revoked flags.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class RiotLink
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string RiotPuuid { get; set; } = null!;

    public string? GameName { get; set; }

    public string? TagLine { get; set; }

    public string Region { get; set; } = null!;

    public string Scope { get; set; } = null!;

    /// <summary>
    /// Both tokens are held as byte arrays rather than strings.
    /// </summary>
    public byte[] AccessToken { get; set; } = null!;

    public byte[] RefreshToken { get; set; } = null!;

    public DateTime? ExpiresAtUtc { get; set; }

    public DateTime LinkedAtUtc { get; set; }

    public DateTime? LastRefreshedAtUtc { get; set; }

    public string? LastError { get; set; }

    public DateTime? LastErrorAtUtc { get; set; }

    public bool IsActive { get; set; }

    public bool IsRevoked { get; set; }
}
