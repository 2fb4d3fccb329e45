namespace VelveNo.Models.Mapping;

/// <summary>
/// A candidate's map block as read: the named hill and its point, the deaths ordered by
/// time, the arena centre, the side and the radius, all on the 0 through 10000 scale.
/// </summary>
public sealed record CoachReviewCandidateMap(
    string HillId,
    (int X, int Y)? HillPoint,
    IReadOnlyList<CoachReviewCandidateMapDeath> Deaths,
    (int X, int Y)? Centre,
    string Side,
    double? RadiusM);
