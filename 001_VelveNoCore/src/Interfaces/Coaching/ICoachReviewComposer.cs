using VelveNo.Models.Generated;
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// Composes the coach review for a match from the review document, the active goals and the
/// match's metrics.
/// </summary>
public interface ICoachReviewComposer
{
    /// <summary>Composes and stores the review for the match.</summary>
    Task ComposeAsync(Match match, MatchAnalysis analysis, MatchReviewDocument review,
        IReadOnlyList<Goal> activeGoals, IReadOnlyDictionary<string, double> thisMatchMetrics,
        CancellationToken cancellationToken = default);
}
