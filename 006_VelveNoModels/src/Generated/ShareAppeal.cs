/*
 * An appeal against a share, with an optional note, a status that starts as "Open", and creation
 * and resolution times.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class ShareAppeal
{
    public int Id { get; set; }

    public int MatchShareId { get; set; }

    public string? Note { get; set; }

    public string Status { get; set; } = "Open";

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? ResolvedAtUtc { get; set; }

    public virtual MatchShare MatchShare { get; set; } = null!;
}
