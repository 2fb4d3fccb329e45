/*
 * Holds global coaching settings as plain mutable properties, with nested peer-comparison and
 * user-percentile rules; no values are validated or computed here.
 */
using System;
using System.Collections.Generic;

namespace VelveNo.Core.Features.Coaching;

/// <summary>
/// Global rules that are not themselves game definitions.
/// </summary>
public sealed class CoachingRules
{
    /// <summary>
    /// Integer settings without an initializer default to zero when not set.
    /// </summary>
    public int SessionGapMinutes { get; set; }
    public int GapWindowMatches { get; set; }
    /// <summary>
    /// Keys compare ordinally, so lookups here are case-sensitive, unlike
    /// PeerComparisonRules.Sources.
    /// </summary>
    public Dictionary<string, string> BaselineFallbacks { get; set; } =
        new(StringComparer.Ordinal);
    public int MinAnalyzedForBaseline { get; set; }
    public int ProvisionalMinMatches { get; set; }
    public int ProvisionalMinPlayers { get; set; }
    public int SrDeltaIntegrityCeiling { get; set; }
    public int CorpusMinPlayers { get; set; }
    public int CorpusMinMatches { get; set; }
    /// <summary>
    /// Has no initializer, so this stays null unless assigned.
    /// </summary>
    public string CorpusFloorTierId { get; set; }
    /// <summary>"center" or "average" for current-band starting target fallback.</summary>
    public string StartingTargetSource { get; set; } = "average";
    public int StartingTargetMinMatches { get; set; } = 3;
    /// <summary>
    /// Null by default, although PeerComparisonRules creates its own nested UserPercentile object
    /// eagerly.
    /// </summary>
    public PeerComparisonRules PeerComparison { get; set; }
}

public sealed class PeerComparisonRules
{
    public List<string> MetricIds { get; set; } = new();
    public int MinMatches { get; set; } = 5;
    /// <summary>
    /// Keys ignore case, so "Kd" and "kd" refer to the same entry.
    /// </summary>
    public Dictionary<string, string> Sources { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
    public UserPercentileRules UserPercentile { get; set; } = new();
}

public sealed class UserPercentileRules
{
    public int Bands { get; set; } = 4;
    public int MinMatchesPerUser { get; set; } = 5;
    public int MinUsersPerBand { get; set; } = 8;
    public int MinMatchesPerBandCell { get; set; } = 40;
    public string WeightsFromGame { get; set; } = "cod-bo7";
}
