namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a numeric property as having specific display units.
/// Used by UI to render units alongside values.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class UnitAttribute : Attribute
{
    /// <summary>
    /// The unit type for this property.
    /// </summary>
    public SettingsUnit Unit { get; }

    /// <summary>
    /// Display only; the unit does not affect the stored value.
    /// </summary>
    public UnitAttribute(SettingsUnit unit)
    {
        Unit = unit;
    }
}
