namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a string property as having a fixed set of allowed values.
/// UI should render a dropdown referencing this attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class AllowedValuesAttribute : Attribute
{
    /// <summary>
    /// The allowed values for this property.
    /// </summary>
    public object[] Values { get; }

    /// <summary>
    /// A null argument falls back to an empty array; an empty array lists no allowed values.
    /// </summary>
    public AllowedValuesAttribute(params object[] values)
    {
        Values = values ?? [];
    }
}
