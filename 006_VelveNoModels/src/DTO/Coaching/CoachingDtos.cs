namespace VelveNo.Models.DTO.Coaching;

// Coaching wire shapes that the DTOs beside them carry. The ones with members project the Core
// records of the same name (PersonalBest, BandConfig, BandMapEntryConfig, MatchSnapshot); the
// empty ones are named by interfaces and lists only: no code here reads or writes their members.

public class PersonalBestDto
{
    public string MetricId { get; set; } = string.Empty;
    public double Value { get; set; }
    public string MatchId { get; set; } = string.Empty;
    public DateTime Date { get; set; }
    public string LobbyType { get; set; } = string.Empty;
}

public class BandDto
{
    public string BandId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Tier { get; set; } = string.Empty;
    public int Division { get; set; }
    public int SrFloor { get; set; }
    /// <summary>Null leaves the band open at the top.</summary>
    public int? SrCeil { get; set; }
    public int Order { get; set; }
}

/// <summary>One row of a season-reset table: the band a player held and the band they restart in.</summary>
public class BandMapEntryDto
{
    public string PrevBandId { get; set; } = string.Empty;
    public string StartBandId { get; set; } = string.Empty;
}

public class MatchSnapshotDto
{
    public string MatchId { get; set; } = string.Empty;
    public DateTime PlayedAtUtc { get; set; }
    public string LobbyType { get; set; } = string.Empty;
    public List<SnapshotMetricDto> Metrics { get; set; } = [];
}

public class GapCardDto { }

public class GapsDto { }

public class GoalDto { }

public class GoalOutcomeDto { }

public class GoalBoardDto { }

public class ClipDto { }

public class CoachingConfigDto { }

public class CoachHomeDto { }

public class AnalysisResultSummaryDto { }

public class MatchListQuery { }

public class MatchListDto { }

public class MatchStarDto { }

public class CreateClipRequest { }

public class ClipShareUploadResponse { }
