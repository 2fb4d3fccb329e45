/*
 * Immutable records carrying a selection: picked candidates, each with a tag, optional goal id and
 * pair id, plus a block pattern.
 */
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Features.Coaching.CoachReview;

public sealed record CoachReviewSelectedPick(CoachReviewCandidate Candidate, string Tag, int? GoalId, string PairId);

public sealed record CoachReviewSelection(IReadOnlyList<CoachReviewSelectedPick> Picks, CoachReviewBlockPattern Pattern)
{
    /// <summary>
    /// Defaults to empty arrays here and on the next line, so callers can enumerate without null
    /// checks when an initializer omits them.
    /// </summary>
    public IReadOnlyList<CoachReviewCandidate> MatchNotes { get; init; } = Array.Empty<CoachReviewCandidate>();
    public IReadOnlyList<CoachReviewBlockPattern> Themes { get; init; } = Array.Empty<CoachReviewBlockPattern>();
}
