namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// Builds the slim, per-match snapshot the Worker turns into coaching: the player's own recent
/// numbers, their current operational view, and how they compare to similarly-ranked players.
///
/// <para><b>Both the coach and the corpus take it.</b> A bundled match reaches
/// <c>TryEnqueueSinglePlayerAsync</c> through exactly the same call as a coach's click — there is no
/// fork for the corpus to diverge in — so the corpus regressed exactly the statistical clauses,
/// which were being dropped twice over, because the caller also dropped everything non-GPU.</para>
///
/// <para><b>The stamp must move with the baseline.</b> <see cref="CoachingContract.ComputeVersion"/>
/// is the system of record for which coaching a row was produced under, so the clauses rest on
/// <see cref="CoachingContract.MIN_SPECIFIER_CURRENT_VERSION"/>. Adding the behaviour to the body
/// without advancing the stamp would record that a row <i>has</i> both clauses when it does not —
/// and once the coach has them, <c>ClaimCorpusJobAsync</c> will never give the row its first
/// generation, because it already counts as "the current coaching".</para>
/// </summary>
public interface ICoachingBaselineProvider
{
    /// <param name="userId">
    /// The account that <i>asked</i>. It is the key every recent-match read is scoped by.</param>
    Task<CoachingBaseline> BuildAsync(
        int userId,
        Guid matchGuid,
        DateTime matchStartUtc,
        string game,
        string modeId,
        int? wagerPlayers,
        CancellationToken cancellationToken);
}
