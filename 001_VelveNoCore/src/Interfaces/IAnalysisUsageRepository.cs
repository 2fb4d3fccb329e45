using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

/// <summary>
/// Monthly usage rows, one per user per calendar month.
/// </summary>
public interface IAnalysisUsageRepository : IRepository<AnalysisUsage>
{
    /// <summary>
    /// Returns the usage row for the calendar month containing <paramref name="monthUtc"/>
    /// (UTC, truncated to day 1), or null when none exists.
    /// </summary>
    Task<AnalysisUsage?> GetByUserAndMonthAsync(int userId, DateTime monthUtc);
    /// <summary>
    /// Unlike GetByUserAndMonthAsync, this returns a non-null row.
    /// </summary>
    Task<AnalysisUsage> GetCurrentMonthAsync(int userId);
    /// <summary>
    /// Increments the current month's count.
    /// </summary>
    Task IncrementAsync(int userId);

    /// <summary>
    /// Live occupancy of a billing window: jobs that are queued or processing, and jobs
    /// that Succeeded after the window opened. Failed jobs are excluded — refunded.
    /// Half-open <c>[start, end)</c>, applied identically to creation (held against the
    /// month's ceiling) and completion (when the ledger row is written).
    /// </summary>
    Task<int> CountInFlightAsync(int userId, DateTime periodStartUtc, DateTime periodEndUtc);
}
