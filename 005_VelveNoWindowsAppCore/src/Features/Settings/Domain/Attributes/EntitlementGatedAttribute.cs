namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a property as gated by entitlement policy.
/// The value is clamped to the user's maximum allowed based on entitlements.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class EntitlementGatedAttribute : Attribute
{
    /// <summary>
    /// The entitlement(s) that gate this property's value.
    /// </summary>
    public EntitlementType[] EntitlementTypes { get; }

    /// <summary>
    /// A null array becomes empty, so readers can enumerate EntitlementTypes without a null check.
    /// </summary>
    public EntitlementGatedAttribute(params EntitlementType[] entitlementTypes)
    {
        EntitlementTypes = entitlementTypes ?? [];
    }
}
