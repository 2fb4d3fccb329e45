namespace VelveNo.Core.Features.Coaching;

/// <summary>
/// One rank tier in the ladder.
/// </summary>
public sealed class TierConfig
{
    public string TierId { get; set; } = string.Empty;
    /// <summary>
    /// Order is a plain int; nothing here keeps it unique or contiguous across tiers.
    /// </summary>
    public int Order { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>True when users in this tier are ranked by SR.</summary>
    public bool SrDerived { get; set; } = true;
}
