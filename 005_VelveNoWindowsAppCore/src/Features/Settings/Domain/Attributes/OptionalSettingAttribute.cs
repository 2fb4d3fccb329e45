namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a setting as optional — it may be missing or unset.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class OptionalSettingAttribute : Attribute
{
    /// <summary>
    /// Marker with no data; only its presence on a property matters.
    /// </summary>
    public OptionalSettingAttribute()
    {
    }
}
