using VelveNo.Models.DTO.Admin;

namespace VelveNo.Core.Interfaces.Services
{
    /// <summary>
    /// Aggregates the growth-report payload.
    /// </summary>
    public interface IAdminGrowthReportService
    {
        /// <summary>
        /// The query carries the report's filters; cancellation aborts the aggregation.
        /// </summary>
        Task<AdminGrowthReport> ReadAsync(AdminGrowthReportQuery query, CancellationToken cancellationToken);
    }
}
