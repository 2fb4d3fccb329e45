/*
 * Tracks ML usage records per user. It creates a record, lists or counts records within a period,
 * optionally filtered by usage type, reads history over a date range, and deletes a period's
 * records, optionally only those of one type.
 */
namespace VelveNo.Core.Interfaces
{
    public interface IMLUsageRepository
    {
        Task<MLUsageTracking> CreateAsync(MLUsageTracking usage);
        Task<IEnumerable<MLUsageTracking>> GetCurrentPeriodUsageAsync(int userId, DateTime periodStart, DateTime periodEnd);
        Task<int> GetUsageCountAsync(int userId, string usageType, DateTime periodStart, DateTime periodEnd);
        Task<IEnumerable<MLUsageTracking>> GetHistoryAsync(int userId, DateTime startDate, DateTime endDate);
        Task DeleteUsageAsync(int userId, DateTime periodStart, DateTime periodEnd, string? usageType = null);
    }
}
