using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces;

/// <summary>
/// One analysis row per match: GetByMatchIdAsync returns a single row.
/// </summary>
public interface IMatchAnalysisRepository : IRepository<MatchAnalysis>
{
    Task<MatchAnalysis?> GetByMatchIdAsync(int matchId);
    /// <summary>
    /// Caps results at 100 by default. Callers that sweep must page.
    /// </summary>
    Task<IEnumerable<MatchAnalysis>> GetByStatusAsync(string status, int limit = 100);
    /// <summary>
    /// A completed analysis is a Succeeded row.
    /// </summary>
    Task<bool> HasCompletedAnalysisAsync(int matchId);

    /// <summary>
    /// Returns the caller's queued/processing analysis jobs with their owning match
    /// resolved, oldest request first. Backs the analysis queue page: the queue is
    /// per-coach, so this is the queue the coach is actually waiting behind.
    /// </summary>
    Task<IReadOnlyList<AnalysisQueueRow>> GetInFlightForUserAsync(int userId, int limitPerStatus = 100);

    /// <summary>
    /// Returns the coach's analysis jobs that finished at or after <paramref name="sinceUtc"/>,
    /// newest first, each with its failure detail and toast position. Backs the
    /// "finished while you were away" view: a welcome offer is a one-time latch, and without
    /// this a toast dismissed by a fast refresh left no trace. Only jobs the caller's <b>share
    /// funded</b> are read — see the repository for the arithmetic.
    /// </summary>
    Task<IReadOnlyList<AnalysisQueueRow>> GetRecentlyCompletedForUserAsync(
        int userId,
        DateTime sinceUtc,
        int limit = 100);

    /// <summary>
    /// Returns Queued or Processing jobs older than the cutoff, capped at the limit. AwaitingUpload
    /// jobs are swept by the separate query below.
    /// </summary>
    Task<IReadOnlyList<MatchAnalysis>> GetStaleInFlightAsync(DateTime cutoffUtc, int limit = 100);

    /// <summary>
    /// Swept <b>independently</b> of <see cref="GetStaleInFlightAsync"/> — a job that never leaves
    /// <c>AwaitingUpload</c> is invisible to the old query, because it bills nobody.
    /// </summary>
    /// <remarks>
    /// <paramref name="cutoffUtc"/> is the coach's patience, not the elapsed time: over for the
    /// Analyze hold, the hand-off retry window for a gone session (measured from when it lapsed).
    /// A job still inside
    /// its upload TTL and within that patience is never returned.
    ///
    /// <para>Every input is a fact the API already persisted — the coach's last ask, or the moment a
    /// session lapsed, both read off the <i>reservation</i>, not inferred from the match. The
    /// reservation's <c>ExpiresAtUtc</c> is deliberately NOT read for the hand-off case: it is reset to
    /// 72h on every part of a multipart upload (<c>UploadReservationService</c>), so on a match with
    /// more than one replay it still reads <i>future</i> when the session lapsed and never says
    /// otherwise. <c>ExpiredHandoffOutcomeCode</c> is the only record that it did.</para>
    ///
    /// <para>Why no match-level wait signal: a match accretes replays over <b>days</b>, so a job
    /// the coach asked for while it held a single replay was, from the first swept match, abandoned
    /// — its clock restamped at <c>MatchImportCallback</c>. The sweep has no logic to
    /// tell "the match's first batch" from "days later, after a top-up", and the codebase has no
    /// other wait signal to read in its place. Keying on the coach's own reservation keeps every
    /// ordinary case waiting and refuses exactly the two that should not wait: the session ran
    /// its TTL out, or a hand-off retry that kept getting revalidated and failing.</para>
    ///
    /// <para><b>The hand-off branch must also carry an age bound now.</b> Once the retry finishes
    /// revalidating a binding, the match leaves <c>AwaitingUpload</c> and the hold sweep stops
    /// seeing it — while the job stays <c>Queued</c>. A dead binding (<c>ManifestMismatch</c>,
    /// <c>UploadTooLarge</c>, a <c>missing</c>/<c>ready</c> role) is terminal, so the dispatch
    /// guard refuses the job on every pass for the rest of its life, and dispatch is the only
    /// thing that would have settled it. Measured from the last status transition rather than
    /// creation, so a job whose worker is down rather than a dead binding is not swept: the
    /// transition is what restarts on re-queue.</para>
    ///
    /// <para>The <c>awaiting_upload</c> predicate is load-bearing: <c>message = 'awaiting_upload'</c>
    /// alone also matches the per-role upload-release failure (<c>awaiting_upload_not_released</c>
    /// via LIKE), so the status guard is what keeps the older branch from double-failing a job.</para>
    /// </remarks>
    Task<IReadOnlyList<MatchAnalysis>> GetStaleAwaitingUploadAsync(DateTime cutoffUtc, int limit = 100);

    /// <summary>
    /// Settles a held analysis job as abandoned — from <c>Analysis:AwaitingUpload</c>, for the
    /// staleness as evaluated <i>now</i>.
    /// </summary>
    /// <remarks>
    /// Exists because the failing actor here is not the process that holds the job:
    /// it is the one that <i>aged the session out</i>. The coach's own <i>Create analysis run</i>
    /// settles the same race at request time (<c>ApiMinimal.cs</c>, "match is still awaiting
    /// upload"), but on the orphan path — <c>AwaitingUploadBroker.TryRequeueAsync</c>'s state-drift
    /// early return — there <i>is</i> no request to do it: the session was torn down, the broker
    /// never sees it, and the job would otherwise wait behind the Worker as a permanent stranger —
    /// every other replica refusing it, the emit loop never reaching it. The sweep already
    /// reached the right verdict; without this it could only re-evaluate, forever.
    /// </remarks>
    Task<bool> TryAbandonAsync(int matchId, string errorMessage);

    /// <summary>
    /// Moves a held job to <c>Analysis:Queued</c> — <b>only from <c>Analysis:AwaitingUpload</c></b>.
    /// </summary>
    /// <remarks>
    /// This is the claim <c>AwaitingUploadBroker.TryRequeueAsync</c> was calling, and did not have:
    /// it used the unconditional <c>SetProcessingAsync</c>, so the job's <i>current</i> status
    /// was ignored — the only guard was an in-process
    /// re-entrancy flag, which holds across <i>requests</i>, replicas and restarts not at all
    /// (coaching rule #1).
    ///
    /// <para>By the time the ready transition runs that restamps <c>QueuedAtUtc</c> (which the
    /// wait estimate counts from), <c>Source</c> and the stage events, a coach's Analyze may have
    /// already settled the job from the same starting point; the Worker may already be running
    /// or have finished it. Transitioning regardless demotes
    /// <c>Succeeded</c>/<c>Failed</c>/<c>Processing</c>, restamps <c>ProcessedAtUtc</c> through the
    /// restart path, and re-sends the match - a coach-visible regression owned by a background path.</para>
    ///
    /// <para>The predicate is <c>AwaitingUpload</c> <b>only</b>: <c>Queued</c> must not qualify.
    /// <c>Queued</c> exists only after a hold, and a hold exists only because a role was
    /// unreleased — the one state in which re-entering this transition is a correct no-op. `IN (...Queued)`
    /// is, underneath one of those defects: it turns a refusal into an ungated demotion.</para>
    ///
    /// <para>Returns whether the transition was taken — <c>false</c> means someone else had already
    /// moved the job (or it is gone), which is the normal outcome of a press during the drain.</para>
    /// </remarks>
    Task<bool> TryMarkQueuedFromAwaitingUploadAsync(int matchId, DateTime requestedAtUtc);

    /// <summary>
    /// Counts failures since sinceUtc, so the window is chosen by the caller.
    /// </summary>
    Task<int> CountRecentFailuresByUserAsync(int userId, DateTime sinceUtc);
    /// <summary>
    /// Reports whether a share-funded analysis is still in flight for the user.
    /// </summary>
    Task<bool> HasFreeShareAnalysisInUseAsync(int userId);
}
