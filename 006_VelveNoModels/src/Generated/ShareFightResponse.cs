/*
 * One viewer's choice answering a challenge on a share, identified by challenge and viewer Guids,
 * with its creation time.
 */
using System;

namespace VelveNo.Models.Generated;

public sealed class ShareFightResponse
{
    public long Id { get; set; }

    public int MatchShareId { get; set; }

    public Guid ChallengeId { get; set; }

    public Guid ViewerId { get; set; }

    public string Choice { get; set; } = string.Empty;

    public DateTime CreatedAtUtc { get; set; }

    public MatchShare MatchShare { get; set; } = null!;
}
