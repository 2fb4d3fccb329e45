using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces
{
    /// <summary>
    /// Matches are scoped by user, apart from the explicitly unscoped lookup.
    /// </summary>
    public interface IMatchRepository : IRepository<Match>
    {
        /// <summary>
        /// An upsert: the same match can be written more than once.
        /// </summary>
        Task<Match> CreateOrUpdateAsync(Match match);
        /// <summary>
        /// The page number is 1-based. The overload without updatedSince is the full list.
        /// </summary>
        Task<IEnumerable<Match>> GetMatchesForUser(int userId, int page = 1, int pageSize = 10);

        /// <summary>
        /// Returns matches for a user, unambiguously DESCRIPTOR COLUMNS ONLY
        /// (the compacted read model). The SELECT is an explicit list —
        /// heartbeat raw_json and match_detail_raw overflow, which dominate every row that
        /// reaches this code, are neither selected nor materialized. Callers that read MatchData,
        /// JsonPayload, or EngagementsAvailable off the returned entities are structurally
        /// prevented, exactly as on the heartbeat path. Conditional ordering: the delta
        /// composed-key cursor when <paramref name="updatedSince"/> is set, otherwise the full
        /// bucket-sorted library order (live capture matches are pinned above the bucket
        /// regardless of age — see <see cref="GetLibraryPageForUser"/>).
        /// </summary>
        Task<IEnumerable<Match>> GetMatchesForUser(int userId, DateTime? updatedSince, int page = 1, int pageSize = 10);

        /// <summary>
        /// One page of the descriptor-only library list, sorted by CreatedAtUtc DESC (the library's
        /// display order, backed by ix_matches_user_created). Unlike <see cref="GetMatchesForUser"/>,
        /// no delta ordering breakdown: a PATCHED descriptor in the refreshed window's head page is
        /// just a newer row among fresh ones, not the old id-bucket issue. When <paramref name="updatedSince"/>
        /// is set the query filters <c>LastUpdatedAtUtc &gt;=</c> that instant as a CANDIDATE filter over
        /// the CreatedAtUtc index (the pagycap-envelope predicate — it catches rows whose immutable key is
        /// in the window but which were created before the card's new place); callers merge the page onto
        /// their cache and re-project deterministically, so the base index order never leaks into the delta
        /// page order, which is <c>(LastUpdatedAtUtc DESC, MatchGuid DESC)</c>.
        ///
        /// <para>Descriptor rows of a <i>currently live</i> capture salvation (a heartbeat was received in
        /// the last 10 minutes) are additionally pinned above the rest: the library's display order places
        /// them by their <i>current</i> rank — submission ratio, role, skill mean — rather than the immutable
        /// CreatedAtUtc key, because CreatedAtUtc is the overload start while the row is first inserted only
        /// at the first settled heartbeat, which can be up to 5 minutes into the capture.
        /// The re-projection applies the same pin per row (<c>MatchRules.IsCaptureLive</c>), matching the
        /// dashboard's <c>active-capture</c> salvaging rule exactly.</para></summary>
        Task<IEnumerable<Match>> GetLibraryPageForUser(int userId, DateTime? updatedSince, int page = 1, int pageSize = 10);
        /// <summary>
        /// Returns null when the GUID belongs to a different user, so it does not reveal that the
        /// GUID exists.
        /// </summary>
        Task<Match?> GetMatchByGuid(int userId, Guid matchGuid);
        /// <summary>
        /// Counts all matches for the user.
        /// </summary>
        Task<int> GetTotalMatchesForUser(int userId);

        /// <summary>
        /// The descriptor-only library count: total rows, or — when <c>updatedSince</c> is
        /// set — the unambiguous upsert count in the refreshed window (<c>LastUpdatedAtUtc &gt;=</c>,
        /// matching the descriptor SELECT's candidate filter). This is the denominator
        /// <c>ChildCountCaps.TotalMatches</c> reasons over (the Total Count Rule).
        /// </summary>
        Task<int> GetTotalMatchesForUser(int userId, DateTime? updatedSince);

        /// <summary>
        /// Returns null when the user has no matches.
        /// </summary>
        Task<DateTime?> GetOldestMatchStartTimeForUser(int userId);
        /// <summary>
        /// recentCount bounds how many recent matches are considered.
        /// </summary>
        Task<IReadOnlyList<string>> GetRecentAvailableInsightsForUserAsync(int userId, int recentCount);
        /// <summary>
        /// The upper bound is toUtc. Whether the range includes that endpoint is set by the
        /// implementation.
        /// </summary>
        Task<int> CountMatchesCreatedForUserAsync(int userId, DateTime fromUtc, DateTime toUtc);

        /// <summary>
        /// Resolves a match by its globally-unique GUID alone, bypassing the per-user scope of
        /// <see cref="GetMatchByGuid"/>. Exists for the Worker import lookup only: main-menu replay
        /// saves are attributed to the coach being analyzed, whose own profile usually holds no
        /// stats for that match — the replay's authenticated player resolves to the stats owner.
        /// Never expose raw match data from this path; callers answer "which user owns this GUID".
        /// </summary>
        Task<Match?> GetByGuidUnscopedAsync(Guid matchGuid);

        /// <summary>
        /// True when a match with <c>matchGuid</c> exists under a user other than
        /// <paramref name="userId"/> — the GUID-squatting collision test.
        /// </summary>
        Task<bool> IsMatchGuidHeldByAnotherUserAsync(int userId, Guid matchGuid);
    }
}
