/*
 * Carries the outcome of one request to queue a match for analysis. Every instance holds a
 * required Outcome, and each static factory fills only the fields that go with its outcome. All
 * other properties have private init accessors, so outside code can set only Outcome directly and
 * has to use a factory for anything else. Fields a factory leaves unset keep their defaults: 0,
 * false, null, or an empty UploadRoles list. Callers should therefore read a field only for the
 * outcomes whose factory sets it.
 */
namespace VelveNo.Core.Features.Analysis.Services;

public sealed class AnalysisEnqueueServiceResult
{
    /// <summary>
    /// Because this is required, every construction, including each factory below, must name an
    /// outcome.
    /// </summary>
    public required AnalysisEnqueueOutcome Outcome { get; init; }

    /// <summary>
    /// Stays 0 unless the result comes from Eligible, Success or AwaitingUpload.
    /// </summary>
    public int MatchId { get; private init; }

    public int EstimatedCompletionMinutes { get; private init; }

    public bool IsUsingFreeShare { get; private init; }

    public bool ReservationCreated { get; private init; }

    /// <summary>
    /// Only RetryConfirmationRequired sets this, and even there it can be null because the argument
    /// passes straight through.
    /// </summary>
    public Guid? AttemptId { get; private init; }

    /// <summary>
    /// Only Success sets this. Success also sets ReservationCreated to true, so a true value here
    /// means a reservation exists even though the queue send failed.
    /// </summary>
    public bool QueueSendFailed { get; private init; }

    public string? Detail { get; private init; }

    /// <summary>
    /// EligibleAtRecord, RecordedAt and FreeShareAvailable are filled only by Ineligible. They stay
    /// null for every other outcome.
    /// </summary>
    public bool? EligibleAtRecord { get; private init; }

    public DateTime? RecordedAt { get; private init; }

    public bool? FreeShareAvailable { get; private init; }

    /// <summary>
    /// MonthlyLimit and UsedThisMonth are filled only by QuotaExceeded.
    /// </summary>
    public int? MonthlyLimit { get; private init; }

    public int? UsedThisMonth { get; private init; }

    /// <summary>
    /// Starts as an empty list so callers can enumerate it without a null check. Only Eligible and
    /// AwaitingUpload supply real roles.
    /// </summary>
    public IReadOnlyList<string> UploadRoles { get; private init; } = [];

    public static AnalysisEnqueueServiceResult Eligible(int matchId, bool isUsingFreeShare, IReadOnlyList<string> uploadRoles)
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.Eligible,
            MatchId = matchId,
            IsUsingFreeShare = isUsingFreeShare,
            UploadRoles = uploadRoles,
        };
    }

    /// <summary>
    /// ReservationCreated is always true here, whatever the value of queueSendFailed.
    /// </summary>
    public static AnalysisEnqueueServiceResult Success(int matchId, int estimatedCompletionMinutes, bool isUsingFreeShare, bool queueSendFailed)
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.Success,
            MatchId = matchId,
            EstimatedCompletionMinutes = estimatedCompletionMinutes,
            IsUsingFreeShare = isUsingFreeShare,
            ReservationCreated = true,
            QueueSendFailed = queueSendFailed,
        };
    }

    public static AnalysisEnqueueServiceResult MatchNotFound()
    {
        return new AnalysisEnqueueServiceResult { Outcome = AnalysisEnqueueOutcome.MatchNotFound };
    }

    public static AnalysisEnqueueServiceResult AlreadyAnalyzed()
    {
        return new AnalysisEnqueueServiceResult { Outcome = AnalysisEnqueueOutcome.AlreadyAnalyzed };
    }

    public static AnalysisEnqueueServiceResult MatchNotSynced()
    {
        return new AnalysisEnqueueServiceResult { Outcome = AnalysisEnqueueOutcome.MatchNotSynced };
    }

    public static AnalysisEnqueueServiceResult Ineligible(string detail, bool eligibleAtRecord, DateTime? recordedAt, bool? freeShareAvailable)
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.Ineligible,
            Detail = detail,
            EligibleAtRecord = eligibleAtRecord,
            RecordedAt = recordedAt,
            FreeShareAvailable = freeShareAvailable,
        };
    }

    public static AnalysisEnqueueServiceResult MatchTooOld()
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.MatchTooOld,
            Detail = "This match was recorded before your subscription started. Matches from before you subscribed can be analyzed for 30 days after they were recorded.",
        };
    }

    public static AnalysisEnqueueServiceResult TooShortToAnalyze()
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.TooShortToAnalyze,
            Detail = "Private matches the host ends in under 2 minutes aren't analyzed.",
        };
    }

    public static AnalysisEnqueueServiceResult PlanLimitsNotConfigured()
    {
        return new AnalysisEnqueueServiceResult { Outcome = AnalysisEnqueueOutcome.PlanLimitsNotConfigured };
    }

    /// <summary>
    /// The wording of Detail depends on the limit. A limit of 0 gives the "doesn't include"
    /// message. A limit of 10 gives "You've used all 10 analyses included in this billing cycle."
    /// </summary>
    public static AnalysisEnqueueServiceResult QuotaExceeded(int monthlyLimit, int usedThisMonth)
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.QuotaExceeded,
            Detail = monthlyLimit == 0
                ? "Your plan doesn't include match analyses."
                : $"You've used all {monthlyLimit} analyses included in this billing cycle.",
            MonthlyLimit = monthlyLimit,
            UsedThisMonth = usedThisMonth,
        };
    }

    public static AnalysisEnqueueServiceResult AlreadyInProgress()
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.AlreadyInProgress,
            Detail = "Analysis for this match is already queued or processing.",
        };
    }

    public static AnalysisEnqueueServiceResult PaymentPastDue()
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.PaymentPastDue,
            Detail = "Analysis is paused until your payment goes through.",
        };
    }

    public static AnalysisEnqueueServiceResult PermanentlyFailed()
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.PermanentlyFailed,
            Detail = "Analysis for this match failed after multiple attempts and can't be retried. Contact support and we'll take a look.",
        };
    }

    /// <summary>
    /// ReservationCreated stays false unless the caller passes true, so a caller must say
    /// explicitly that a reservation was made.
    /// </summary>
    public static AnalysisEnqueueServiceResult AwaitingUpload(int matchId, bool isUsingFreeShare, IReadOnlyList<string> uploadRoles, bool reservationCreated = false)
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.AwaitingUpload,
            MatchId = matchId,
            IsUsingFreeShare = isUsingFreeShare,
            ReservationCreated = reservationCreated,
            UploadRoles = uploadRoles,
        };
    }

    /// <summary>
    /// The attempt id is passed through unchanged, so a null argument gives a result with no
    /// AttemptId.
    /// </summary>
    public static AnalysisEnqueueServiceResult RetryConfirmationRequired(Guid? attemptId)
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.RetryConfirmationRequired,
            AttemptId = attemptId,
            Detail = "This analysis failed or was abandoned. Confirm a retry of the current attempt.",
        };
    }

    public static AnalysisEnqueueServiceResult BatchNotAllowed()
    {
        return new AnalysisEnqueueServiceResult
        {
            Outcome = AnalysisEnqueueOutcome.BatchNotAllowed,
            Detail = "Your current plan does not include batch analysis.",
        };
    }
}
