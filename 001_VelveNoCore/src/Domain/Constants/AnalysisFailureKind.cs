namespace VelveNo.Core.Domain.Constants;

/// <summary>
/// Why an analysis attempt failed — which decides whether the coach may retry it.
///
/// <para><c>match_analysis.failure_kind</c>, written by
/// <see cref="VelveNo.Core.Features.Analysis.Services.AnalysisJobRunner"/> when it settles a job.</para>
///
/// <para><b>Deterministic</b> — "give this match to the coach" is resolved, and running it again would
/// yield the same result: the match is too short to score, its replay is corrupt, or its schema is
/// unsupported. The coach cannot fix it, so the worker settles the job and a retry refuses until
/// the cap, after which it is permanent.</para>
///
/// <para><b>Infrastructure</b> — the attempt failed for a reason no number of retries changes in the
/// user's favour without us intervening: a blown deadline, an analysis bug, a storage fault, and —
/// deliberately — the <i>unclassified</i> case, which includes a crashed or killed process that never
/// reached the exception path at all. The run <i>ledger</i> is a second, independent tally that the
/// guard also consults, so an attempt that dies without classifying itself is still counted rather
/// than retried forever.</para>
///
/// <para><b>Why this is a typed column and not the words "cannot process the .udm file".</b> Backend's
/// wire labels are immutable literals (coaching rule #3), so their wording is a contract that cannot
/// move with a sentence of product copy. Dispatch already keys off <c>failure_reason_code</c>; this
/// gives the retry gate the same shape, so neither leans on a string that nothing reads as a name.</para>
/// </summary>
public static class AnalysisFailureKind
{
    /// <summary>
    /// Stored in match_analysis.failure_kind. It is the only kind counted against
    /// AnalysisRetryPolicy.MaxDeterministicAttempts.
    /// </summary>
    public const string Deterministic = "deterministic";
    /// <summary>
    /// Retried without a cap. This also covers the unclassified case, and the run ledger bounds it
    /// separately.
    /// </summary>
    public const string Infrastructure = "infrastructure";
}
