using VelveNo.Models.DTO.Coaching;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// Composition of the three-part match review for one match.
/// </summary>
public interface IMatchReviewService
{
    /// <summary>Composes the review for the match (by Guid).</summary>
    Task<MatchReviewDto> ComposeAsync(int userId, string game, Guid matchGuid, CancellationToken ct = default);
}
