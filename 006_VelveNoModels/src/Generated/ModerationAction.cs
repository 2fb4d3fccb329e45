/*
 * Log of one moderation action with its action, actor and detail text, keyed by share token; the
 * share and user ids may be null.
 */
using System;

namespace VelveNo.Models.Generated;

public partial class ModerationAction
{
    public long Id { get; set; }

    public int? MatchShareId { get; set; }

    public string ShareToken { get; set; } = null!;

    public int? UserId { get; set; }

    public string Action { get; set; } = null!;

    public string Actor { get; set; } = null!;

    public string Detail { get; set; } = null!;

    public DateTime CreatedAtUtc { get; set; }
}
