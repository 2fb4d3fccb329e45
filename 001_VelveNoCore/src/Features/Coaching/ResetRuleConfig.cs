using System;
using System.Collections.Generic;

namespace VelveNo.Core.Features.Coaching;

/// <summary>
/// How a player's previous snapshot rolls over into a new starting band.
/// </summary>
public sealed class ResetRuleConfig
{
    /// <summary>One of: floor_by_prev_band | fixed | none.</summary>
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Starts empty, so a config that omits the table yields a rule with no band mappings rather
    /// than null.
    /// </summary>
    public List<BandMapEntryConfig> Table { get; set; } = new();

    /// <summary>
    /// Matching is ordinal, so a type differing only in case is not in this set.
    /// </summary>
    public static readonly IReadOnlySet<string> Types = new HashSet<string>(StringComparer.Ordinal)
    {
        "floor_by_prev_band",
        "fixed",
        "none",
    };
}

public sealed class BandMapEntryConfig
{
    public string PrevBandId { get; set; } = string.Empty;
    public string StartBandId { get; set; } = string.Empty;
}
