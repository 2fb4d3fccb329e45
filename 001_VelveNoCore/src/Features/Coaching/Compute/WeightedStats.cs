using System;
using System.Collections.Generic;
using System.Linq;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// One metric value paired with its weight (match events): either the raw
/// screenshot count for an analyzed match, or <c>1.0</c> for a manual one.
/// </summary>
/// <param name="Value">The per-match metric value.</param>
/// <param name="Weight">Pooling weight; only positive weights contribute.</param>
public readonly record struct WeightedValue(double Value, double Weight = 1.0)
{
    /// <summary>
    /// Exact integer numerator behind a count-weighted ratio's <c>Value</c>.
    /// Null for a plain value. <see cref="Pooling.Mean"/> sums
    /// Numerator/Denominator where available.
    /// </summary>
    public double? Numerator { get; init; }

    /// <summary>
    /// Exact integer denominator paired with <see cref="Numerator"/>; null for
    /// a plain value.
    /// </summary>
    public double? Denominator { get; init; }
}

/// <summary>
/// The pooling primitive behind every analytic series' before→after delta
/// (match events: Weighting — count-weighted for analyzed matches, weight 1
/// otherwise; caller-passed weights). The mean is
/// <c>sum(valueᵢ·weightᵢ) / sum(weightᵢ)</c>, so a big match speaks louder
/// than a small one. It lives here once so every caller shares one rule.
/// </summary>
public static class Pooling
{
    /// <summary>
    /// The one weight rule every caller spells (match events: Weighting): an
    /// analyzed match pools by its raw screenshot count <c>n</c> — clamped at
    /// zero, since a negative count is bad data and must not flip a pool's
    /// weight negative — and an unanalyzed (manual or placement) match pools at
    /// weight 1 so it still contributes rather than silently dropping out.
    /// </summary>
    public static double WeightOf(int? n) => n.HasValue ? Math.Max(0, n.Value) : 1.0;

    /// <summary>
    /// Aggregates per-match (or per-session) values by the series' declared
    /// aggregation rule: <c>median</c> is the weighted midpoint
    /// (<see cref="Median"/>), <c>sum</c> totals, <c>max</c> takes the best,
    /// <c>latest</c> the final value, and anything else pools by weight
    /// (<see cref="Mean"/>).
    /// Non-positive weights are excluded first (zero-weight values are invisible
    /// and bad negative counts cannot flip a sum or a max). When nothing is
    /// left there is nothing to pool, so <see cref="ArgumentException"/> —
    /// honest insufficient data rather than a fabricated zero.
    /// </summary>
    public static double Aggregate(
        string aggregation, IReadOnlyList<WeightedValue> chronological)
    {
        ArgumentNullException.ThrowIfNull(chronological);
        // Dropping non-positive weights first means every branch below, including sum, max and
        // latest, sees the same filtered list.
        List<WeightedValue> kept = chronological
            .Where(v => v.Weight > 0.0)
            .ToList();
        if (kept.Count == 0)
        {
            throw new ArgumentException(
                "nothing to combine", nameof(chronological));
        }

        return aggregation switch
        {
            "median" => Median(kept),
            "sum" => kept.Sum(v => v.Value),
            "max" => kept.Max(v => v.Value),
            "latest" => kept[^1].Value,
            _ => Mean(kept),
        };
    }

    /// <summary>
    /// Pools per-match values as <c>Σ(valueᵢ·weightᵢ) / Σ(weightᵢ)</c> over the
    /// positive weights (match events: count-weighted). When any value carries
    /// a ratio numerator, ratio values sum their integer numerators and
    /// denominators while plain values contribute <c>value·weight</c> over
    /// <c>weight</c>.
    /// </summary>
    public static double Mean(IReadOnlyList<WeightedValue> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        double totalWeight = values.Where(v => v.Weight > 0.0).Sum(v => v.Weight);
        if (totalWeight <= 0.0)
        {
            throw new ArgumentException("nothing to combine", nameof(values));
        }

        // Once any value carries a numerator, the whole pool switches to summed numerators over
        // summed denominators. Example: kills/deaths of 10/2 and 1/1 with weights 5 and 1 pool to
        // 11/3 ≈ 3.67, not a weighted ratio average.
        if (values.Any(v => v.Numerator is not null))
        {
            double totalNumerator = 0.0;
            double totalDenominator = 0.0;

            foreach (WeightedValue v in values.Where(v => v.Weight > 0.0))
            {
                // A ratio value contributes its raw counts, ignoring its weight; a plain value
                // contributes value·weight over weight.
                totalNumerator += v.Numerator ?? v.Value * v.Weight;
                // A numerator without a denominator adds nothing to the denominator.
                totalDenominator += v.Numerator is null ? v.Weight : v.Denominator ?? 0.0;
            }

            // When every denominator is zero, for example zero deaths throughout, the raw
            // numerator total is returned, matching how a single ratio treats zero deaths.
            return totalDenominator > 0.0 ? totalNumerator / totalDenominator : totalNumerator;
        }

        return values.Where(v => v.Weight > 0.0).Sum(v => v.Value * v.Weight) / totalWeight;
    }

    /// <summary>
    /// The weighted median of the per-match values: <see cref="Percentile"/>
    /// at 0.5. A screenshot-dense match is weight <c>n</c> worth of positions,
    /// so a dense match outweighs several sparse ones, with the same per-match
    /// weighting <see cref="Mean"/> uses.
    /// </summary>
    public static double Median(IReadOnlyList<WeightedValue> values) =>
        Percentile(values, 0.5);

    /// <summary>
    /// Count-weighted selection percentile with linear interpolation between
    /// adjacent values. The weighted ladder totals W; the target position is
    /// <c>p · (W − 1)</c>, so unit weights reduce exactly to numpy's
    /// default <c>linear</c> percentile (0.5 = median).
    /// </summary>
    public static double Percentile(
        IReadOnlyList<WeightedValue> values, double p)
    {
        ArgumentNullException.ThrowIfNull(values);
        WeightedValue[] byValue = values
            .Where(v => v.Weight > 0.0)
            .OrderBy(v => v.Value)
            .ToArray();
        if (byValue.Length == 0)
        {
            throw new ArgumentException("nothing to combine", nameof(values));
        }

        // A lone sample is every percentile.
        if (byValue.Length == 1)
        {
            return byValue[0].Value;
        }

        double totalWeight = byValue.Sum(v => v.Weight);
        // Each value occupies its weight in ladder positions, so positions run from 0 to W−1.
        // Example: weights 3 and 1 give positions 0–2 for the first value and 3 for the second;
        // the median target is 0.5·3 = 1.5, which falls on the first value.
        double target = Math.Clamp(p, 0.0, 1.0) * Math.Max(0.0, totalWeight - 1.0);

        double cumulative = 0.0;
        double lowerValue = 0.0;
        double lowerEnd = 0.0;
        double result = byValue[0].Value;
        for (int i = 0; i < byValue.Length; i++)
        {
            // A value with weight w covers the positions from cumulative to cumulative + w − 1; a
            // weight below 1 covers only its start position.
            double upperEnd = cumulative + Math.Max(0.0, byValue[i].Weight - 1.0);
            if (target <= upperEnd)
            {
                // A target inside this value's own span takes the value exactly; interpolation
                // happens only in the gap between the previous span's end and this span's start.
                if (i == 0 || target >= cumulative)
                {
                    result = byValue[i].Value;
                    break;
                }

                double span = cumulative - lowerEnd;
                // Where spans touch with no gap, f is forced to 1 to avoid dividing by zero.
                double f = span <= 0.0 ? 1.0 : (target - lowerEnd) / span;
                result = lowerValue + (byValue[i].Value - lowerValue) * f;
                break;
            }

            lowerEnd = upperEnd;
            lowerValue = byValue[i].Value;
            cumulative += byValue[i].Weight;
            result = byValue[i].Value;
        }

        return result;
    }
}
