using VelveNo.Core.Features.Coaching.Compute;

namespace VelveNo.Core.Interfaces.Coaching;

/// <summary>
/// One ladder match for one user. <see cref="IsCorpus" /> is true when this match feeds the corpus
/// (a tracked authed upload, not edited, not legacy rank data) rather than belonging to the user's
/// own personal position. <see cref="AssignedTierId" /> is the match's
/// frozen tier, used for the per-loss held attribution.
/// </summary>
public sealed record UserMatchLite(int UserId, MatchLite Match)
{
    /// <summary>
    /// Defaults to false when not set, so a match counts toward the corpus only when the caller
    /// sets this.
    /// </summary>
    public bool IsCorpus { get; init; }

    /// <summary>
    /// Null when no tier was frozen for the match.
    /// </summary>
    public string? AssignedTierId { get; init; }

    public bool IsEditedUpload { get; init; }
}
