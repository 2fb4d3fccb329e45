/*
 * Data shapes for match pick lists, play sessions and the share library. A session nests its
 * matches, goals with outcomes, stats, recap and top moments, and keeps its counts as separate
 * fields beside them. Both match row types implement IGradeStatusCarrier and carry the same grade
 * and not-graded fields. No member computes anything, so every value is whatever the code building
 * the object assigned.
 */
namespace VelveNo.Models.DTO.Coaching;

/// <summary>
/// Row for choosing a match. SrDelta, Grade and the status fields stay null when unset, while the
/// non-nullable strings start empty rather than null.
/// </summary>
public class PickAMatchRowDto : IGradeStatusCarrier
{
    public string MatchId { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public int? SrDelta { get; set; }
    public string? Grade { get; set; }

    // Not-graded semantics.
    public string? GradeStatus { get; set; }
    public string? NotGradedReason { get; set; }
    public string? NotGradedMode { get; set; }
    public string LobbyType { get; set; } = string.Empty;
    public string? PrivateMatchClass { get; set; }
    public string MapName { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
    public string Score { get; set; } = string.Empty;
    public string? TopInsightKey { get; set; }
    public string? AnalysisStatus { get; set; }
}

public class PlaySessionDto
{
    public string SessionKey { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
    public DateTime? EndedAtUtc { get; set; }
    public bool IsOpen { get; set; }
    public bool IsCurrentWindow { get; set; }
    public string Game { get; set; } = string.Empty;
    public List<SessionMatchDto> Matches { get; set; } = [];
    /// <summary>
    /// MatchCount and the per-lobby counts are stored values. Nothing in this class keeps them
    /// equal to Matches.Count or consistent with each other, so whoever fills the DTO must set them
    /// together.
    /// </summary>
    public int MatchCount { get; set; }
    public int RankedCount { get; set; }
    public int MultiplayerCount { get; set; }
    public int PrivateCount { get; set; }
    public int AnalyzedCount { get; set; }
    /// <summary>
    /// Nullable, so a session can report no SR change at all, which stays distinct from a change of
    /// 0.
    /// </summary>
    public int? SrDelta { get; set; }
    public GoalBoardDto? GoalBoard { get; set; }
    public SessionRecapDto? Recap { get; set; }
    public List<SessionGoalDto> Goals { get; set; } = [];
    public SessionStatsDto? Stats { get; set; }
    public List<MomentDto> TopMoments { get; set; } = [];
    public int HighlightCount { get; set; }
}

public class SessionGoalDto
{
    public GoalDto Goal { get; set; } = new();
    public List<GoalOutcomeDto> Outcomes { get; set; } = [];
}

public class SessionMatchDto : IGradeStatusCarrier
{
    public string MatchId { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string Result { get; set; } = string.Empty;
    public string MapName { get; set; } = string.Empty;
    public string? Mode { get; set; }
    public string LobbyType { get; set; } = string.Empty;
    public string? PrivateMatchClass { get; set; }
    public int? SrDelta { get; set; }
    public bool IsAnalyzed { get; set; }
    public string? Grade { get; set; }
    public string Score { get; set; } = string.Empty;

    // Not-graded semantics.
    public string? GradeStatus { get; set; }
    public string? NotGradedReason { get; set; }
    public string? NotGradedMode { get; set; }
}

public class SessionRecapDto
{
    public string NarrativeStatus { get; set; } = string.Empty;
    public string? NarrativeText { get; set; }
    /// <summary>
    /// GoalsMet and GoalsTotal are independent ints, and nothing checks that GoalsMet stays at or
    /// below GoalsTotal.
    /// </summary>
    public int GoalsMet { get; set; }
    public int GoalsTotal { get; set; }
    public MomentDto? BestMoment { get; set; }
}

public class SessionStatsDto
{
    public int MatchesCounted { get; set; }
    /// <summary>
    /// Kills, Deaths and the rates are nullable, so missing data stays distinct from zero.
    /// Gunfights, Shots and Reactions are plain ints that default to 0, and nothing here ties a
    /// rate to its count.
    /// </summary>
    public int? Kills { get; set; }
    public int? Deaths { get; set; }
    public double? KdRatio { get; set; }
    public double? GunfightsWonPct { get; set; }
    public int Gunfights { get; set; }
    public double? HitRatePct { get; set; }
    public int Shots { get; set; }
    public double? ReactionMs { get; set; }
    public int Reactions { get; set; }
}

public class SharedMatchDto
{
    public string MatchId { get; set; } = string.Empty;
    public string Game { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string MapName { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string LobbyType { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty;
    public string ShareToken { get; set; } = string.Empty;
    public string ShareUrl { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public int ViewCount { get; set; }
    public DateTime SharedAtUtc { get; set; }
}

public class ShareLibraryDto
{
    /// <summary>
    /// TotalViews is stored on its own; it is not summed from the ViewCount of each entry in
    /// SharedMatches.
    /// </summary>
    public int TotalViews { get; set; }
    public List<SharedMatchDto> SharedMatches { get; set; } = [];
}
