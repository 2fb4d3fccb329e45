/*
 * Immutable records that carry an admin operations snapshot (queue depths, failure counts, recent
 * failures, analysis queue state) and the optional settings of a growth report query; they hold
 * data only.
 */
namespace VelveNo.Models.DTO.Admin;

public sealed record AdminQueueDepth(string Name, int? ApproximateMessages, string? Error);

public sealed record AdminFailureRow(string Kind, string Reference, string Error, DateTime AtUtc);

/// <summary>
/// AnalysisQueue defaults to null, so positional construction may leave it out.
/// </summary>
public sealed record AdminOpsHealth(
    IReadOnlyList<AdminQueueDepth> Queues,
    int FailedRendersLast7Days,
    int StuckRenders,
    int FailedAnalysesLast7Days,
    int OpenReports,
    int OpenAppeals,
    IReadOnlyList<AdminFailureRow> RecentFailures,
    AdminAnalysisQueueHealth? AnalysisQueue = null);

public sealed record AdminAnalysisQueueHealth(
    int Queued,
    int Processing,
    int AwaitingUpload,
    double? MedianProcessingSeconds,
    int ProcessingSampleSize,
    int CompletionsLastHour,
    int WorkerSlots,
    int? NewRequestEstimateMinutes);

public sealed record AdminGrowthReportQuery
{
    public DateTimeOffset? AsOfUtc { get; init; }
    public DateTimeOffset? BusinessHistoryStartUtc { get; init; }
    public DateTimeOffset? TelemetryRetainedSinceUtc { get; init; }
    /// <summary>
    /// If an object initializer leaves these unset, FutureSkewMinutes is 5 and RenewalFollowupDays
    /// is 30.
    /// </summary>
    public int FutureSkewMinutes { get; init; } = 5;
    public int RenewalFollowupDays { get; init; } = 30;
}
