namespace VelveNo.Core.Contracts.Entitlements;

/// <summary>
/// Response DTO for getting ML usage post-process for current user.
/// </summary>
public sealed class MLUsageStatsDto
{
    /// <summary>
    /// Identifier of the user whose ML usage statistics are represented by this DTO.
    /// </summary>
    public int userId { get; init; }

    /// <summary>
    /// Identifier of the subscription plan applicable to the user's ML usage.
    /// </summary>
    public PlanId planId { get; init; }

    /// <summary>
    /// ISO 8601 formatted timestamp indicating when the usage calculation period begins.
    /// </summary>
    public string periodStart { get; init; } = string.Empty;
    /// <summary>
    /// ISO 8601 formatted timestamp indicating when the usage calculation period ends.
    /// </summary>
    public string periodEnd { get; init; } = string.Empty;
    /// <summary>
    /// Total number of ML operations performed by the user during the period.
    /// </summary>
    public int totalOperations { get; init; }
    /// <summary>
    /// Dictionary mapping operation type names to their respective usage details (count, limits, etc.).
    /// </summary>
    public Dictionary<string, UsageDetailDto> usageByType { get; init; } = new();
}
/// <summary>
/// Response DTO for checking usage limits per-ML operation.
/// </summary>
public sealed class MLUsageCheckResultDto
{
    /// <summary>
    /// Indicates whether the user is permitted to perform the requested ML operation based on their plan limits.
    /// </summary>
    public bool allowed { get; init; }

    /// <summary>
    /// The current number of operations the user has performed during the active billing period.
    /// </summary>
    public int currentUsage { get; init; }

    /// <summary>
    /// The maximum number of operations allowed by the user's plan.
    /// </summary>
    public int limit { get; init; }

    /// <summary>
    /// Indicates whether the user's plan imposes no upper bound on the requested operation type.
    /// </summary>
    public bool unlimited { get; init; }

    /// <summary>
    /// Explanation string provided when <see cref="allowed"/> is false, describing why the operation was denied.
    /// </summary>
    public string? denialReason { get; init; }

    /// <summary>
    /// ISO 8601 timestamp indicating when the usage counter will reset for the user's current plan.
    /// </summary>
    public string resetsAt { get; init; } = string.Empty;
}
/// <summary>
/// Response DTO for ML usage details.
/// </summary>
public sealed class UsageDetailDto
{
    /// <summary>
    /// The name or identifier of the ML operation type being reported.
    /// </summary>
    public string operationType { get; init; } = string.Empty;
    /// <summary>
    /// Number of times the specified ML operation has been executed within the current billing period.
    /// </summary>
    public int count { get; init; }
    /// <summary>
    /// The maximum number of executions allowed for this operation under the user's plan.
    /// </summary>
    public int limit { get; init; }

    /// <summary>
    /// Flag indicating whether this operation type has no execution count restriction.
    /// </summary>
    public bool isUnlimited { get; init; }

    /// <summary>
    /// Percentage of the limit consumed by this operation.
    /// </summary>
    public double usagePercentage { get; init; }
}
