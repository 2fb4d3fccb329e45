/*
 * Mutable record counting one user's usage of a given type under a plan between PeriodStart and
 * PeriodEnd, starting at one.
 */
namespace VelveNo.Core.Interfaces;

public class MLUsageTracking
{
    public int Id { get; set; }
    public int UserId { get; set; }
    public string UsageType { get; set; } = string.Empty;
    public int UsageCount { get; set; } = 1;
    public string PlanId { get; set; } = string.Empty;
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
