namespace VelveNo.Core.Interfaces.Services;

/// <summary>
/// Result of checking whether user can perform a usage-tracked operation
/// </summary>
public class MLUsageCheckResult
{
    /// <summary>
    /// When Unlimited is true, Limit carries no cap and the check does not depend on CurrentUsage.
    /// </summary>
    public bool Allowed { get; set; }
    public int CurrentUsage { get; set; }
    public int Limit { get; set; }
    public bool Unlimited { get; set; }
    /// <summary>
    /// ResetsAt is when the current period ends and CurrentUsage starts counting again.
    /// </summary>
    public DateTime ResetsAt { get; set; }
    /// <summary>
    /// Null when Allowed is true; set to explain a denial.
    /// </summary>
    public string? DenialReason { get; set; }
}

/// <summary>
/// Usage statistics for a user for the current period
/// </summary>
public class MLUsageStats
{
    public int UserId { get; set; }
    public string PlanId { get; set; } = string.Empty;
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    /// <summary>
    /// Keyed by operation type; each value repeats its key in UsageDetail.OperationType.
    /// </summary>
    public Dictionary<string, UsageDetail> UsageByType { get; set; } = new();
    public int TotalOperations { get; set; }
}

/// <summary>
/// Details for a specific usage type
/// </summary>
public class UsageDetail
{
    public string OperationType { get; set; } = string.Empty;
    public int Count { get; set; }
    public int Limit { get; set; }
    public bool IsUnlimited { get; set; }
    /// <summary>
    /// Count as a share of Limit, e.g. 30 of 120 gives 25; not meaningful when IsUnlimited is set.
    /// </summary>
    public decimal UsagePercentage { get; set; }
}
