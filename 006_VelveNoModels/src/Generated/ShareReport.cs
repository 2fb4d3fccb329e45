/*
 * A report filed against a share: an optional reason and note, hashed reporter and network
 * identifiers, a status starting at "Open", and creation and resolution times.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class ShareReport
{
    public int Id { get; set; }

    public int MatchShareId { get; set; }

    public string? Reason { get; set; }

    public string? Note { get; set; }

    public string? ReporterHash { get; set; }

    public string? ReporterNetworkHash { get; set; }

    public string Status { get; set; } = "Open";

    public DateTime CreatedAtUtc { get; set; }

    public DateTime? ResolvedAtUtc { get; set; }

    public virtual MatchShare MatchShare { get; set; } = null!;
}
