using VelveNo.Models.DTO.GameStats;

namespace VelveNo.Core.Features.GameStats.Domain.Services
{
    /// <summary>
    /// Service interface for aggregating and calculating player statistics
    /// Handles mathematical operations on game stats data
    /// </summary>
    public interface IGameStatsService
    {
        /// <summary>
        /// Takes the user and match ids as strings, unlike the int-keyed repositories.
        /// </summary>
        Task<MatchSummaryDto> GetMatchByGuidAsync(string userId, string game, string matchGuid);

        /// <summary>
        /// Fetches the full engagement timeline for a specific match.
        /// Engagements record every death/encounter — who killed whom and when — which is its
        /// authoritative source. (These used to be buried under a misleading "Weapon" name; every
        /// row stores <c>EngagementType = "DEATH"</c>, and what happened with a weapon lives in
        /// <see cref="GetWeaponStatsAsync"/>.)
        /// </summary>
        /// <param name="userId">Authenticated Firebase user ID</param>
        /// <param name="game">Game name (e.g., "CS2", "DOTA2", "FACEIT").</param>
        /// <param name="matchGuid">The unique match identifier (GUID).</param>
        /// <returns>Detailed engagement records for the match ordered by timestamp.</returns>
        Task<List<EngagementDto>?> GetEngagementsAsync(string userId, string game, string matchGuid);

        /// <summary>
        /// Fetches weapon usage statistics optionally filtered by lobby.
        /// Derived from match data rather than DEATH engagements, so coverage spans every weapon
        /// in the corpus rather than whatever killed someone at its match's byte offset.
        /// </summary>
        Task<List<WeaponStatsDto>?> GetWeaponStatsAsync(string userId, string game, string lobbyFilter);

        /// <summary>
        /// How complete this user's <see cref="GetWeaponStatsAsync">weapon stats</see> are for the
        /// filtered cohort — the replay share that carries per-weapon detail, and which runs that
        /// replay belongs to, so the view can offer to re-sync exactly those without being able to
        /// name a <c>matchId</c>. <c>HasWeaponData</c> is over the <i>unfiltered</i> corpus; see
        /// <see cref="WeaponCoverageDto"/>.
        /// </summary>
        Task<WeaponCoverageDto?> GetWeaponCoverageAsync(string userId, string game, string lobbyFilter);

        /// <summary>
        /// Fetches map statistics with overall and per-lobby breakdowns.
        /// </summary>
        Task<List<MapStatsDto>?> GetMapStatsAsync(string userId, string game, string lobbyFilter);

        /// <summary>
        /// Fetches mode statistics with overall and per-lobby breakdowns.
        /// </summary>
        Task<List<ModeStatsDto>?> GetModeStatsAsync(string userId, string game, string lobbyFilter);

        /// <summary>
        /// Calculates practice and private match analytics based on the provided matches.
        /// </summary>
        /// <param name="userId">Authenticated Firebase user ID</param>
        /// <param name="game">Game name (e.g., "CS2", "DOTA2", "FACEIT").</param>
        /// <param name="stats">User game stats.</param>
        /// <returns>DTO with total counts and recent match details for practice and private matches.</returns>
        Task<PracticePrivateMatchesDto?> GetPracticePrivateMatchesAsync(string userId, string game, string stats);

        /// <summary>
        /// Fetches performance trends over a specified number of days.
        /// Exposes actual flattened metrics.
        /// </summary>
        /// <param name="userId">Authenticated Firebase user ID</param>
        /// <param name="game">Game name (e.g., "CS2", "DOTA2", "FACEIT").</param>
        /// <param name="days">Number of days to look back (e.g., 30 or 90).</param>
        /// <param name="lobbyFilter">Optional filter to apply time-series analytics to a specific lobby group.</param>
        /// <returns>Chronological trend data points for charting.</returns>
        Task<List<TrendDataPointDto>> GetTrendsAsync(string userId, string game, int days, string lobbyFilter);
    }
}
