namespace VelveNo.WindowsApp.Core.Features.Settings.Domain.Attributes;

/// <summary>
/// Marks a property as having its valid options derived from the applied policy.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = false)]
public sealed class DeriveFromPolicyAttribute : Attribute
{
    /// <summary>
    /// The policy key to derive options from (e.g., "ValidFramerates").
    /// </summary>
    public string PolicyKey { get; }

    /// <summary>
    /// A policy key is required; null throws straight away.
    /// </summary>
    public DeriveFromPolicyAttribute(string policyKey)
    {
        PolicyKey = policyKey ?? throw new ArgumentNullException(nameof(policyKey));
    }
}
