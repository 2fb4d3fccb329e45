/*
 * Attribute holding a UI display name and description for one property, both defaulting to empty
 * strings.
 */
namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>Optional display metadata for a config property (for UI).</summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class DisplayMetadataAttribute : Attribute
{
    public string DisplayName { get; }
    public string Description { get; }

    public DisplayMetadataAttribute(string displayName = "", string description = "")
    {
        // Explicit null arguments are stored as empty strings, so readers never see null.
        DisplayName = displayName ?? "";
        Description = description ?? "";
    }
}
