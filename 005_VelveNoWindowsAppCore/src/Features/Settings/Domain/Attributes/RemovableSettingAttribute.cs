namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a setting as removable — it can be cleared back to null (unset) rather
/// than only being set to a non-null value.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class RemovableSettingAttribute : Attribute
{
    /// <summary>
    /// Marker only. Used alongside OptionalSetting on properties whose type is nullable.
    /// </summary>
    public RemovableSettingAttribute()
    {
    }
}
