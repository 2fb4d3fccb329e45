/*
 * Describes a user's clip: a millisecond span within an optional match, its kind and aspect, local
 * and poster paths, a label, and its sharing state with a view count.
 */
using System;

namespace VelveNo.Models.Generated;

public class Clip
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public int? MatchId { get; set; }

    public string? MomentId { get; set; }

    public string Kind { get; set; } = null!;

    public string Aspect { get; set; } = null!;

    public int StartMs { get; set; }

    public int EndMs { get; set; }

    public string? LocalPath { get; set; }

    public string? PosterPath { get; set; }

    public string? Label { get; set; }

    public string? ShareToken { get; set; }

    public bool IsShared { get; set; }

    public int ViewCount { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }

    /// <summary>
    /// Match is nullable because MatchId is, so a clip can exist with no match attached.
    /// </summary>
    public virtual Match? Match { get; set; }

    public virtual User User { get; set; } = null!;
}
