using VelveNo.Models.DTO;
using VelveNo.Models.Generated;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// EndingSr is the rating after that match, so points ordered by Date make up the rating history.
/// </summary>
public sealed record SrPoint(
    Guid MatchGuid,
    DateTime Date,
    int EndingSr,
    string BandId);

/// <summary>
/// Where the player stands: the current number, the peak, the band, and the SR series.
/// </summary>
public sealed record RankProgress(
    string Game,
    string? SeasonId,
    string? DisplayBandId,
    string? EffectiveBandId,
    string EffectiveBandReason,
    int? CurrentSr,
    int? PeakSr,
    string? NextBandId,
    int? ToNextBandSr,
    int RankedMatches,
    bool? PlacementsComplete,
    int SettleThreshold,
    IReadOnlyList<SrPoint> SrSeries,
    string? Nudge)
{
    /// <summary>
    /// Set through init apart from the constructor, so records built without it leave it null.
    /// </summary>
    public string? EffectiveNextBandId { get; init; }
}
