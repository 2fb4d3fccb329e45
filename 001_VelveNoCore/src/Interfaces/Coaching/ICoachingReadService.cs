using VelveNo.Models.DTO.Coaching;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>Reads for the Coach tab.</summary>
public interface ICoachingReadService
{
    /// <summary>The config the app detects against (active config).</summary>
    CoachingConfigDto GetConfig(string game);

    /// <summary>Coach home payload for the game.</summary>
    Task<CoachHomeDto> GetHomeAsync(int userId, string game, CancellationToken ct = default);

    /// <summary>Analysis result for one match (by Guid).</summary>
    Task<AnalysisResultSummaryDto> GetAnalysisResultAsync(int userId, string game, Guid matchGuid, CancellationToken ct = default);

    /// <summary>Recent analysis results; sinceUtc bounds them when set.</summary>
    Task<List<AnalysisResultSummaryDto>> GetRecentAnalysisResultsAsync(int userId, DateTime? sinceUtc, CancellationToken ct = default);

    /// <summary>Progress payload for the game.</summary>
    Task<ProgressDto> GetProgressAsync(int userId, string game, CancellationToken ct = default);

    /// <summary>Gaps for the game in the given lobby.</summary>
    Task<GapsDto> GetGapsAsync(int userId, string game, string lobby, CancellationToken ct = default);

    /// <summary>Owner preview of the public profile for the game.</summary>
    Task<PublicPreviewDto> GetPublicPreviewAsync(int userId, string game, CancellationToken ct = default);

    /// <summary>Rank + personal bests for the public profile, or null when unavailable.</summary>
    Task<(RankProgressDto, PersonalBestsDto)?> GetPublicRankAndBestsAsync(int userId, string game, CancellationToken ct = default);

    /// <summary>Playbook entries for the given rank band.</summary>
    Task<List<PlaybookEntryDto>> GetPlaybookAsync(int userId, string game, string bandId, CancellationToken ct = default);

    /// <summary>Play sessions for the last N days.</summary>
    Task<List<PlaySessionDto>> GetPlaySessionsAsync(int userId, string game, int days,
        CancellationToken ct = default);

    /// <summary>Personal-best records for the lobby scope.</summary>
    Task<PersonalBestsDto> GetPersonalBestsAsync(int userId, string game,
        string lobbyScope = "ranked_play", CancellationToken ct = default);

    /// <summary>Uploaded clips for the game.</summary>
    Task<ShareLibraryDto> GetShareLibraryAsync(int userId, string game, CancellationToken ct = default);

    /// <summary>Match history for the game.</summary>
    Task<MatchListDto> GetMatchListAsync(int userId, string game, MatchListQuery query,
        CancellationToken ct = default);

    /// <summary>Star-favorite a match (by Guid).</summary>
    Task<MatchStarDto> SetMatchStarAsync(int userId, Guid matchGuid, bool starred,
        CancellationToken ct = default);

    /// <summary>Goals for the game.</summary>
    Task<List<GoalDto>> GetGoalsAsync(int userId, string game, CancellationToken ct = default);

    /// <summary>Upsert goals by Guid.</summary>
    Task<List<GoalDto>> UpsertGoalsAsync(int userId, UpsertGoalsRequest request,
        CancellationToken ct = default);
}
