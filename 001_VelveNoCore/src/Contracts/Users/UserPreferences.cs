/*
 * Two data carriers for a user's account: notification switches that start with defaults, and a
 * usage snapshot whose values are set only when it is created.
 */
namespace VelveNo.Core.Contracts.Users;

/// <summary>
/// User notification preferences DTO.
/// </summary>
public class UserNotificationPreferencesDto
{
    public bool EmailNotifications { get; set; } = true;
    /// <summary>
    /// Marketing mail is the only switch that starts off; the other four start on.
    /// </summary>
    public bool MarketingEmails { get; set; } = false;
    public bool ProductUpdates { get; set; } = true;
    public bool MatchAnalysisAlerts { get; set; } = true;
    public bool WeeklySummary { get; set; } = true;
}

/// <summary>
/// User usage statistics DTO.
/// </summary>
public class UsageStatsDto
{
    public int AnalysisRequestsUsed { get; init; }
    public int AnalysisRequestsLimit { get; init; }
    public long StorageUsedBytes { get; init; }
    public long StorageLimitBytes { get; init; }
    public int MatchesRecorded { get; init; }
    public DateTime PeriodStart { get; init; }
    public DateTime PeriodEnd { get; init; }
    /// <summary>
    /// Whoever builds the snapshot supplies this value; nothing here computes it from the byte
    /// counts.
    /// </summary>
    public double StorageUsedPercentage { get; init; }
    public double AnalysisUsedPercentage { get; init; }
}
