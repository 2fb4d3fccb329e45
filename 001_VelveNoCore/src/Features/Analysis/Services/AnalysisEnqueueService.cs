using System.Text.Json;
using VelveNo.Core.Domain.Constants;
using VelveNo.Core.Features.Coaching;
using VelveNo.Core.Features.Users.Services;
using VelveNo.Core.Interfaces;
using VelveNo.Models.DTO;
using VelveNo.Models.Generated;
using VelveNo.Policies;

namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// One outcome for each refusal the enqueue path can report, so callers can map each to its own
/// response. Eligible is the preview's positive answer; Success means a job was actually written.
/// </summary>
public enum AnalysisEnqueueOutcome
{
    Success,
    MatchNotFound,
    AlreadyAnalyzed,
    MatchNotSynced,
    Ineligible,
    MatchTooOld,
    PlanLimitsNotConfigured,
    QuotaExceeded,
    AlreadyInProgress,
    PermanentlyFailed,
    /// <summary>
    /// The match is held waiting for reserved replays rather than refused outright.
    /// </summary>
    AwaitingUpload,
    PaymentPastDue,
    TooShortToAnalyze,
    BatchNotAllowed,
    /// <summary>
    /// The retry needs explicit confirmation from the coach before it proceeds.
    /// </summary>
    RetryConfirmationRequired,
    Eligible,
}

/// <summary>
/// Preview answers the same eligibility questions as enqueue without writing a job, so both should
/// reach the same outcome for the same match.
/// </summary>
public interface IAnalysisEnqueueService
{
    /// <summary>
    /// A read-only dry run: returns Eligible or a refusal outcome and spends no quota.
    /// </summary>
    Task<AnalysisEnqueueServiceResult> PreviewAsync(
        int userId,
        Guid matchGuid,
        CancellationToken cancellationToken);

    /// <summary>
    /// Enqueues a batch of bundled corpus matches as one atomic unit — every eligible match
    /// reaches <c>Queued</c> or none do. Skipped matches are reported per-match, without
    /// spending quota.
    /// </summary>
    Task<AnalysisBatchEnqueueResponseDto> EnqueueBatchAsync(
        int userId,
        AnalysisBatchEnqueueRequestDto request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Enqueues analysis of one match on behalf of a coach — the Analyze action, the
    /// post-import offer's confirmation, a single-document retry.
    /// </summary>
    /// <param name="triggeredByShare">
    /// True when the Analysis view item opened a shared link instead — that path charges
    /// the running share owner's one-time allowance, so it carries its own outcome and
    /// its own dashboard flag.
    /// </param>
    Task<AnalysisEnqueueServiceResult> EnqueueAsync(
        int userId,
        Guid matchGuid,
        bool triggeredByShare,
        CancellationToken cancellationToken);

    /// <summary>
    /// Enqueues corpus-origin analysis of a match the caller owns. Unlike coach analysis
    /// this works on a synced match — it is the readiness callback's next step — and on a
    /// match that already holds a <c>corpus-gpu</c> result, re-entering the queue for a
    /// re-analyze round, which is the only way a new prompt reaches an existing match.
    /// Bypasses coach-offer gating; commits the job through the same idempotent, reservation-
    /// validated path coach enqueue uses. A single upload session binds at most one match, so
    /// a second call for the same session is <c>AlreadyInProgress</c>.
    /// </summary>
    Task<AnalysisEnqueueServiceResult> EnqueueCorpusAsync(
        int userId,
        Guid matchGuid,
        CancellationToken cancellationToken);

    /// <summary>
    /// Enqueues analysis when the coach's preference for the match's lobby type opts into
    /// auto-analysis. Called after match import commits, inside the same transaction.
    /// Returns true when a job was enqueued.
    /// </summary>
    Task<bool> TryAutoEnqueueAsync(
        int userId,
        Guid matchGuid,
        CancellationToken cancellationToken);

    /// <summary>
    /// Dispatches a match that was held at <c>AwaitingUpload</c>, once it has what it needs — every
    /// reserved replay landed, or the settle window swept it. Also the orphan sweep: it is the <i>same race</i>
    /// as a coach's Analyze racing the upload callback, and it used to exist only for the one source that
    /// sweeps replays on the coach's behalf — so a new one (corpus-gpu) would have stranded its first
    /// matches. Best-effort and safe to call repeatedly: a match that is no longer awaiting upload refuses.
    /// </summary>
    /// <returns><c>true</c> when the hold was actually settled; <c>false</c> when it refused.
    /// The orphan sweep uses exactly this to leave the match alone if a coach asked between its two passes.</returns>
    Task<bool> TryDispatchAwaitingUploadAsync(int matchId, CancellationToken cancellationToken);

    /// <summary>
    /// The roles an <c>AwaitingUpload</c> hold is still waiting on — the reserved jobs past
    /// <c>Queued</c>, i.e. not yet claimed by the Worker.
    /// </summary>
    /// <remarks>
    /// Lets the read epilogue present a waiting hold as the wait it actually is, rather than
    /// <c>NotRequested</c>. Empty once the hold
    /// settles unless a replay is wrong, which is the case it exists for. Derived from the reservation rows the
    /// coach already owns, so it names no match — they asked for it.
    /// </remarks>
    Task<IReadOnlyList<string>> GetPendingUploadRolesAsync(
        int matchId,
        CancellationToken cancellationToken);
}
