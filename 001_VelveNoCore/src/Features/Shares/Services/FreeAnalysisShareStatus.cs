namespace VelveNo.Core.Features.Shares.Services;

/// <summary>
/// Share-analysis eligibility for one user. CanUseFreeShare and HasUsedFreeShare only carry a
/// free-tier counter when IsFreePlanUser is true.
/// </summary>
public class FreeAnalysisShareStatus
{
    public bool CanUseFreeShare { get; set; }

    public bool HasUsedFreeShare { get; set; }

    /// <summary>
    /// False for premium users, who have unlimited share analysis with no free-tier
    /// counter at all - not "one free share left", unlimited.
    /// </summary>
    public bool IsFreePlanUser { get; set; }

    public string? Reason { get; set; }
}
