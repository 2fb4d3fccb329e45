/*
 * Records a blocked SHA-256 media fingerprint, optionally tied to the match share id and share
 * token it came from.
 */
using System;

namespace VelveNo.Models.Generated;

public class BlockedMediaFingerprint
{
    public int Id { get; set; }

    public string Sha256 { get; set; } = null!;

    public int? SourceMatchShareId { get; set; }

    public string? SourceShareToken { get; set; }

    public DateTime CreatedAtUtc { get; set; }
}
