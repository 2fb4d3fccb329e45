/*
 * Holds an upload token issued for one match: issue and expiry times, the issuing IP, and optional
 * use time, use action, use IP and revocation time.
 */
using System;

namespace VelveNo.Models.Generated;

public class CorpusUploadToken
{
    public Guid TokenId { get; set; }

    public int MatchId { get; set; }

    public DateTime IssuedAtUtc { get; set; }

    public DateTime ExpiresAtUtc { get; set; }

    public string? IssuedToIp { get; set; }

    public DateTime? UsedAtUtc { get; set; }

    public string? UsedAction { get; set; }

    public string? UsedFromIp { get; set; }

    public DateTime? RevokedAtUtc { get; set; }

    public virtual Match Match { get; set; } = null!;
}
