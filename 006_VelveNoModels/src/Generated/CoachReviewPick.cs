/*
 * Records one coach-review pick on a user's match: its game, type, tag, candidate id, optional
 * fight number and goal id, the match start time and the creation time.
 */
using System;

namespace VelveNo.Models.Generated;

public class CoachReviewPick
{
    public int Id { get; set; }

    public int MatchId { get; set; }

    public int UserId { get; set; }

    public string Game { get; set; } = null!;

    public string Type { get; set; } = null!;

    public string Tag { get; set; } = null!;

    public int? Fight { get; set; }

    public string CandidateId { get; set; } = null!;

    public int? GoalId { get; set; }

    public DateTime MatchStartUtc { get; set; }

    public DateTime CreatedAtUtc { get; set; }

    public virtual Match Match { get; set; } = null!;
}
