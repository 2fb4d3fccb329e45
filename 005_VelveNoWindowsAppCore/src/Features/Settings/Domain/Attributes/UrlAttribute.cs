namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a string property as requiring a URL value. The effective value must parse
/// as an absolute http or https URI. Apply alongside the plain string convention —
/// the storage side still treats the setting as a string.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class UrlAttribute : Attribute
{
    /// <summary>
    /// When true, an empty (or whitespace-only) string is also accepted. Use for
    /// optional URL settings that can be cleared back to "no value".
    /// </summary>
    public bool AllowEmpty { get; }

    /// <summary>
    /// Off by default, so an empty value fails unless this is opted in.
    /// </summary>
    public UrlAttribute(bool allowEmpty = false)
    {
        AllowEmpty = allowEmpty;
    }
}
