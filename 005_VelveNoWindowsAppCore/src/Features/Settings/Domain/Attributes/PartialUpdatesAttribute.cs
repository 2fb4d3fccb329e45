namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>Marks whether partial updates (only changed fields) are supported.</summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property, AllowMultiple = false)]
public sealed class PartialUpdatesAttribute : Attribute
{
    public bool Supported { get; }

    /// <summary>
    /// With no argument the attribute means partial updates are supported; pass false to opt out.
    /// </summary>
    public PartialUpdatesAttribute(bool supported = true)
    {
        Supported = supported;
    }
}
