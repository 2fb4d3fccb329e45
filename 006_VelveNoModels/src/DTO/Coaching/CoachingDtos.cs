namespace VelveNo.Models.DTO.Coaching;

// Coaching wire shapes that the DTOs beside them carry. They are named by interfaces and lists
// only: no code here reads or writes their members.

public class PersonalBestDto { }

public class BandDto { }

public class BandMapEntryDto { }

public class MatchSnapshotDto { }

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
