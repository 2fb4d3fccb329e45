namespace VelveNo.Models.DTO.Coaching;

// The coach-review read model (Core's CoachReviewBuilder writes it, the agent copies it onto the
// gamestats IPC messages of the same names). The members mirror the candidate records in
// Mapping/CoachReviewModels.cs; nullable ones are optional on the wire.

public class CoachReviewDto
{
    public int V { get; set; }
    public string? Status { get; set; }
    public string? Reason { get; set; }
    public List<CoachReviewPickDto>? Picks { get; set; }
    public CoachReviewPatternDto? Pattern { get; set; }
    public List<CoachReviewMatchLineDto>? MatchLines { get; set; }
    public int Picked { get; set; }
    public int Of { get; set; }
    public string? Input { get; set; }
    public List<CoachReviewMatchNoteDto>? MatchNotes { get; set; }
    public List<CoachReviewPatternDto>? Themes { get; set; }
    public List<CoachReviewCallDto>? Calls { get; set; }
}

public class CoachReviewPickDto
{
    public string? Id { get; set; }
    public int? Fight { get; set; }
    public string? Type { get; set; }
    public string? Tag { get; set; }
    public int? GoalId { get; set; }
    public string? MetricId { get; set; }
    public string? Skill { get; set; }
    public CoachReviewTapeDto? Tape { get; set; }
    public Dictionary<string, double>? Evidence { get; set; }
    public Dictionary<string, string>? EvidenceText { get; set; }
    public CoachReviewUsualDto? Usual { get; set; }
    public CoachReviewRankLineDto? Rank { get; set; }
    public List<CoachReviewMomentDto>? Moments { get; set; }
    public CoachReviewOverlayDto? Overlay { get; set; }
    public string? Why { get; set; }
    public string? PairId { get; set; }
    public CoachReviewWindowDto? Window { get; set; }
    public CoachReviewMapDto? Map { get; set; }
}

/// <summary>Every decided candidate, marked by whether the review picked it.</summary>
public class CoachReviewCallDto
{
    public string? Id { get; set; }
    public int? Fight { get; set; }
    public string? Type { get; set; }
    public string? Tag { get; set; }
    public CoachReviewTapeDto? Tape { get; set; }
    public Dictionary<string, double>? Evidence { get; set; }
    public Dictionary<string, string>? EvidenceText { get; set; }
    public CoachReviewUsualDto? Usual { get; set; }
    public CoachReviewRankLineDto? Rank { get; set; }
    public List<CoachReviewMomentDto>? Moments { get; set; }
    public CoachReviewOverlayDto? Overlay { get; set; }
    public string? Why { get; set; }
    public CoachReviewWindowDto? Window { get; set; }
    public bool InCoachReview { get; set; }
}

public class CoachReviewMatchNoteDto
{
    public string? Id { get; set; }
    public string? Type { get; set; }
    public string? Tag { get; set; }
    public Dictionary<string, double>? Evidence { get; set; }
    public Dictionary<string, string>? EvidenceText { get; set; }
    public CoachReviewWindowDto? Window { get; set; }
}

public class CoachReviewMapDto
{
    public string? Hill { get; set; }
    public int? HillX { get; set; }
    public int? HillY { get; set; }
    public List<CoachReviewMapDeathDto>? Deaths { get; set; }
    public int? CentreX { get; set; }
    public int? CentreY { get; set; }
    public string? Side { get; set; }
    public double? RadiusM { get; set; }
}

public class CoachReviewMapDeathDto
{
    public int TMs { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
}

public class CoachReviewWindowDto
{
    public string? Kind { get; set; }
    public int? N { get; set; }
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public string? Label { get; set; }
}

public class CoachReviewTapeDto
{
    public int StartMs { get; set; }
    public int EndMs { get; set; }
    public int KeyMs { get; set; }
    public int? SyncMs { get; set; }
}

public class CoachReviewMomentDto
{
    public string? K { get; set; }
    public int? TMs { get; set; }
}

public class CoachReviewOverlayDto
{
    public int FrameWidth { get; set; }
    public int FrameHeight { get; set; }
    public List<CoachReviewBoxDto>? Enemy { get; set; }
    public CoachReviewCrosshairDto? Crosshair { get; set; }
    public List<CoachReviewChipDto>? Chips { get; set; }
}

public class CoachReviewBoxDto
{
    public int TMs { get; set; }
    public int X1 { get; set; }
    public int Y1 { get; set; }
    public int X2 { get; set; }
    public int Y2 { get; set; }
    public double? Conf { get; set; }
}

public class CoachReviewCrosshairDto
{
    public int X { get; set; }
    public int Y { get; set; }
    public double RingPct { get; set; }
}

public class CoachReviewChipDto
{
    public int TMs { get; set; }
    public string? K { get; set; }
}

/// <summary>The player's typical value of a metric, over N rounds.</summary>
public class CoachReviewUsualDto
{
    public double Value { get; set; }
    public int N { get; set; }
    public string? Basis { get; set; }
    public string? Unit { get; set; }
    public double? ThisMatch { get; set; }
}

public class CoachReviewRankLineDto
{
    public string? MetricId { get; set; }
    public string? TierId { get; set; }
    public double Value { get; set; }
    public int N { get; set; }
    public string? ModeGroup { get; set; }
}

public class CoachReviewPatternDto
{
    public string? Type { get; set; }
    public int Count { get; set; }
    public List<int>? Fights { get; set; }
    public string? PickId { get; set; }
    public List<CoachReviewExampleDto>? Examples { get; set; }
}

public class CoachReviewExampleDto
{
    public string? Id { get; set; }
    public int? Fight { get; set; }
    public CoachReviewTapeDto? Tape { get; set; }
    public CoachReviewWindowDto? Window { get; set; }
}

public class CoachReviewMatchLineDto
{
    public string? Type { get; set; }
    public double Value { get; set; }
    public string? Basis { get; set; }
    public CoachReviewUsualDto? Usual { get; set; }
    public string? Unit { get; set; }
    public double? Pct { get; set; }
}
