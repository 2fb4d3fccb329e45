using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// operationType strings must match those the entitlements define.
    /// </summary>
    public interface IMLUsageService
    {
        /// <summary>
        /// Check if a user can perform an ML operation based on their entitlements
        /// </summary>
        Task<MLUsageCheckResult> CanPerformOperationAsync(int userId, string operationType);

        /// <summary>
        /// Record an ML operation usage
        /// </summary>
        Task RecordUsageAsync(int userId, string operationType, int count = 1);

        /// <summary>
        /// Get current period usage statistics for a user
        /// </summary>
        Task<MLUsageStats> GetCurrentPeriodUsageAsync(int userId);

        /// <summary>
        /// Get usage history for a user within a date range
        /// </summary>
        Task<MLUsageStats> GetUsageHistoryAsync(int userId, DateTime startDate, DateTime endDate);

        /// <summary>
        /// Reset usage counters for a user (admin function)
        /// </summary>
        Task ResetUsageAsync(int userId, string? operationType = null);
    }
}
