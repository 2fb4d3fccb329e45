/*
 * Counts the matches analyzed per user per month, keyed by MonthUtc, with a last-update time and
 * the related User.
 */
using System;

namespace VelveNo.Models.Generated;

public class AnalysisUsage
{
    public long Id { get; set; }

    public int UserId { get; set; }

    public DateTime MonthUtc { get; set; }

    public int MatchesAnalyzed { get; set; }

    public DateTime LastUpdatedUtc { get; set; }

    public virtual User User { get; set; } = null!;
}
