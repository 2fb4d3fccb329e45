using System;
using System.Collections.Generic;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Pure count-ratio operators (design.md — Count-weighted ratio): metrics
/// whose value is a ratio of two integer counts can carry those counts so
/// pooling sums the integers rather than averaging the ratios.
/// </summary>
public static class CountRatios
{
    /// <summary>
    /// The tolerance lets a displayed ratio rounded to two decimals still match its counts: 0.005
    /// from the rounding plus a small margin.
    /// </summary>
    const double Tolerance = 0.0051;

    /// <summary>
    /// Whether the metric is a known count ratio (currently <c>out.kd</c>).
    /// </summary>
    public static bool IsCountRatio(string metricId) => Ratios.ContainsKey(metricId);

    static readonly IReadOnlyDictionary<string, (string Num, string Den)> Ratios =
        new Dictionary<string, (string, string)>(StringComparer.Ordinal)
        {
            ["out.kd"] = ("kills", "deaths"),
        };

    /// <summary>
    /// Builds the weighted value for a metric. For a count-ratio metric whose
    /// counts are present, non-negative and agree with <paramref name="value"/>
    /// within tolerance, the counts ride along as Numerator/Denominator;
    /// otherwise the plain value and weight are returned.
    /// </summary>
    public static WeightedValue Weighted(
        string metricId,
        double value,
        double weight,
        IReadOnlyDictionary<string, int?>? counts)
    {
        WeightedValue result = new(value, weight);
        if (counts is not null
            && Ratios.TryGetValue(metricId, out (string Num, string Den) spec)
            && counts.TryGetValue(spec.Num, out int? num)
            && num is >= 0
            && counts.TryGetValue(spec.Den, out int? den)
            && den is >= 0)
        {
            // With zero deaths the expected ratio is the kill count itself, so 5 kills and 0
            // deaths matches a value of 5.
            double check = den.Value > 0
                ? (double)num.Value / den.Value
                : num.Value;
            // Counts that disagree with the value are left off, so pooling falls back to the plain
            // value rather than mixing in inconsistent numbers.
            if (Math.Abs(check - value) <= Tolerance)
            {
                result = result with
                {
                    Numerator = num.Value,
                    Denominator = den.Value,
                };
            }
        }

        return result;
    }
}
