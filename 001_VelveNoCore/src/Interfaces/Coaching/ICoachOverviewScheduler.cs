using VelveNo.Models.Generated;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// Overview scheduling: Prepare runs in the caller's context; Enqueue triggers the background
/// compose job for a match.
/// </summary>
public interface ICoachOverviewScheduler
{
    /// <summary>Prepares the overview inputs for the match's analysis.</summary>
    bool Prepare(Match match, MatchAnalysis analysis);

    /// <summary>Enqueues the compose job for the match.</summary>
    void Enqueue(int matchId);
}
