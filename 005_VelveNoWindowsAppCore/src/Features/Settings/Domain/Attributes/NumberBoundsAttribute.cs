namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a numeric property as having inclusive bounds.
/// UI should render a bounded number input referencing these bounds.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class NumberBoundsAttribute : Attribute
{
    /// <summary>
    /// The minimum inclusive value allowed for the numeric property.
    /// </summary>
    public double Min { get; }

    /// <summary>
    /// The maximum inclusive value allowed for the numeric property.
    /// </summary>
    public double Max { get; }

    /// <summary>
    /// Bounds are doubles, so they hold both integer and fractional limits. The constructor does
    /// not check min against max.
    /// </summary>
    public NumberBoundsAttribute(double min, double max)
    {
        Min = min;
        Max = max;
    }
}
