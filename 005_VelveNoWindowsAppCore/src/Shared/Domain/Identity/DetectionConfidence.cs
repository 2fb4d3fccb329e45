/*
 * Wraps a detection score in a value type with named levels, inclusive threshold checks, weighted
 * blending and ordering, and a custom JSON converter. Only From, Blend and Smooth clamp to 0..1,
 * while the positional constructor keeps any float as given.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Serialization;
using VelveNo.WindowsApp.Core.Shared.Serialization;

namespace VelveNo.WindowsApp.Core.Shared.Domain.Identity;

[DebuggerDisplay("{Value:0.000}")]
[JsonConverter(typeof(DetectionConfidenceJsonConverter))]
public readonly record struct DetectionConfidence(float Value) : IComparable<DetectionConfidence>
{
    public static DetectionConfidence From(float value) => new(Math.Clamp(value, 0f, 1f));

    public static DetectionConfidence VeryHigh => new(0.95f);
    public static DetectionConfidence High => new(0.85f);
    public static DetectionConfidence Medium => new(0.75f);
    public static DetectionConfidence Low => new(0.50f);
    public static DetectionConfidence VeryLow => new(0.25f);
    public static DetectionConfidence None => new(0.0f);

    /// <summary>
    /// The check is inclusive, so a score of exactly 0.85 counts as High.
    /// </summary>
    public bool IsAbove(float threshold) => Value >= threshold;

    public bool IsAbove(DetectionConfidence threshold) => Value >= threshold.Value;

    public bool IsHighConfidence => IsAbove(High);

    public bool IsMediumConfidence => IsAbove(Medium);

    /// <summary>
    /// weight is the share taken from other. For example, 0.8 blended with 0.4 at weight 0.25 gives
    /// 0.6 + 0.1 = 0.7, which From then clamps.
    /// </summary>
    public DetectionConfidence Blend(DetectionConfidence other, float weight = 0.5f) =>
        From((Value * (1f - weight)) + (other.Value * weight));

    /// <summary>
    /// smoothingFactor is the share kept from this value. A current 0.9 with previous 0.5 at 0.7
    /// gives 0.63 + 0.15 = 0.78.
    /// </summary>
    public DetectionConfidence Smooth(DetectionConfidence previous, float smoothingFactor = 0.7f) =>
        Blend(previous, 1f - smoothingFactor);

    /// <summary>
    /// Invariant culture keeps the decimal point on every locale.
    /// </summary>
    public override string ToString() => Value.ToString("0.000", CultureInfo.InvariantCulture);

    public int CompareTo(DetectionConfidence other) => Value.CompareTo(other.Value);

    public static bool operator >(DetectionConfidence left, DetectionConfidence right) => left.Value > right.Value;
    public static bool operator <(DetectionConfidence left, DetectionConfidence right) => left.Value < right.Value;
    public static bool operator >=(DetectionConfidence left, DetectionConfidence right) => left.Value >= right.Value;
    public static bool operator <=(DetectionConfidence left, DetectionConfidence right) => left.Value <= right.Value;
}
