namespace VelveNo.Models.DTO.Coaching;

public class ScorePointDto
{
    /// <summary>
    /// TMs is a milliseconds offset on the match timeline; Value is the reading at that moment.
    /// </summary>
    public int TMs { get; set; }
    public int Value { get; set; }
}

public class ScoreTimelineDto
{
    public List<ScorePointDto> Team { get; set; } = [];
    public List<ScorePointDto> Opponent { get; set; } = [];
    // Round clock (KIL_CLOCK band-4): the match timer's value sampled through the match. A checked,
    // inferred series — never labeled as a score. This run's timer is escape-time, hence the name.
    public List<ScorePointDto> Clock { get; set; } = [];
    // Objective clock: the round-relative run of the OTHER clock in the same KIL_CLOCK band-4 payload
    // — a second observed clock, carried on its own field and never overloading Clock's consumer
    // contract. Which objective the game labels it for (bomb, capture) is not yet confirmed.
    public List<ScorePointDto> ObjectiveClock { get; set; } = [];
    /// <summary>
    /// Defaults to "points"; the value decides how the Team and Opponent series are read.
    /// </summary>
    public string ScoreKind { get; set; } = "points";
    public List<TimelineMarkDto> Marks { get; set; } = [];
    public List<TimelineSegmentDto> Segments { get; set; } = [];
    public int? ScoreLimit { get; set; }
    /// <summary>
    /// Team and Opponent values and marks are placed against MatchStartMs and MatchEndMs;
    /// MatchEndMs stays null when no end was seen.
    /// </summary>
    public int MatchStartMs { get; set; }
    public int? MatchEndMs { get; set; }
    /// <summary>
    /// When true, the series begins partway through the match, so early scores may be missing and
    /// the first point may not be zero.
    /// </summary>
    public bool JoinedInProgress { get; set; }
    public string? FinalSource { get; set; }
}

public class TimelineEventDto
{
    public int TMs { get; set; }
    public string Kind { get; set; } = string.Empty;
}

public class TimelineMarkDto
{
    public int TMs { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string? Label { get; set; }
    public int? Round { get; set; }
}

// One segment = one full elimination lifetime (KoF framing). End-state + per-life detail only;
// no intra-life replay speed here. Opponent-centric: Side is which unit YOU faced.
public class TimelineSegmentDto
{
    public int Index { get; set; }
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public string Kind { get; set; } = string.Empty; // "point" | "parity"
    public string Label { get; set; } = string.Empty;
    public string Result { get; set; } = string.Empty; // "won" | "lost" | "tied"
    public int? ScoreTeam { get; set; }
    public int? ScoreOpponent { get; set; }
    /// <summary>
    /// Set when ScoreTeam and ScoreOpponent are estimates rather than values read from the game.
    /// </summary>
    public bool ScoreApprox { get; set; }
    /// <summary>
    /// Side is null exactly when Kind is "parity", because no unit was faced.
    /// </summary>
    public string? Side { get; set; } // "team" | "opponent" | null (parity)
    public List<TimelineSegmentEventDto> Events { get; set; } = [];
    public TimelineSegmentYouDto You { get; set; } = new();
    public string Confidence { get; set; } = string.Empty; // "exact" | "approximate" | "unknown"
}

public class TimelineSegmentEventDto
{
    public int TMs { get; set; }
    public string Kind { get; set; } = string.Empty; // "elim_out" | "fight" | "clutch" | "round_end"
}

public class TimelineSegmentYouDto
{
    public int Kills { get; set; }
    public int Deaths { get; set; }
    public string? FirstBlood { get; set; } // "you" | "them" | "tied"
    public int? TimeOnObjectiveMs { get; set; }
}

// Timeline scoreboard-reconciliation badge. Honest states: "ok" on exact totals, "approximate"
// when the badge adds one inferred round, "unknown" when comparison was unavailable.
public sealed class ScoreboardCheckDto
{
    /// <summary>
    /// The defaults describe the "unknown" state, so a check that never runs still shows an honest
    /// badge.
    /// </summary>
    public string Status { get; set; } = "unknown";
    public string Message { get; set; } = "Scoreboard comparison was not available for this analysis.";
    /// <summary>
    /// Counts holds preformatted strings for display, not numbers to calculate with.
    /// </summary>
    public List<string> Counts { get; set; } = [];
}

public class WorkOnNextDto
{
    public string LobbyScope { get; set; } = string.Empty;
    public string RankState { get; set; } = string.Empty; // "ranked" | "collecting" | "no_data"
    public bool HasRankedData { get; set; }
    /// <summary>
    /// Compare this against WindowAnalyzedCount, since both use the same window bound.
    /// </summary>
    public int UnanalyzedRecentCount { get; set; }
    public PlaybookEntryDto? PlaybookFallback { get; set; }

    // Capped ranked-baseline snapshot for the review's "vs baseline" triage. Null when the user
    // has not yet played enough ranked matches in this game for a stable baseline.
    public MatchSnapshotDto? Snapshot { get; set; }

    // The analysis window (post-off-duration-discard), so a client can derive "unanalyzed recent"
    // against the very same bound.
    public int WindowAnalyzedCount { get; set; }
    // Ranked gap cards (same shape as the coaching plan), re-scoped to the
    // active SR-boundary window. Empty for non-ranked users; session stream reorder happens client-side.
    public List<GapCardDto> Cards { get; set; } = [];
}

public class ReviewTimelineDto
{
    public ScoreTimelineDto? Score { get; set; }
    public MatchPositionsDto? Positions { get; set; }
    public List<MomentDto> Moments { get; set; } = [];
    public List<FightDto> Fights { get; set; } = [];
    public List<CoachSpanDto> Coach { get; set; } = [];
    public List<TimelineEventDto> Events { get; set; } = [];
    public List<LivePlayWindowDto> LivePlay { get; set; } = [];
}

public class SpanDto
{
    public int StartMs { get; set; }
    public int EndMs { get; set; }
}
