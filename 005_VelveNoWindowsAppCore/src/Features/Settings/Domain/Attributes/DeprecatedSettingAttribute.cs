namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a setting as deprecated, with an optional message, the version it will be
/// removed in, and the version the deprecation took effect.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class DeprecatedSettingAttribute : Attribute
{
    /// <summary>
    /// All three strings default to empty, and null arguments are normalised to empty.
    /// </summary>
    public string Message { get; }
    public string RemovalVersion { get; }
    public string SinceVersion { get; }

    public DeprecatedSettingAttribute(string message = "", string removalVersion = "", string sinceVersion = "")
    {
        Message = message ?? "";
        RemovalVersion = removalVersion ?? "";
        SinceVersion = sinceVersion ?? "";
    }
}
