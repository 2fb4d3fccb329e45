namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// Configuration for policy validation.
/// </summary>
public sealed class PolicyValidatorOptions
{
    /// <summary>
    /// Minimum schema version this client supports.
    /// </summary>
    public int MinSchemaVersion { get; set; } = 1;

    /// <summary>
    /// Maximum schema version this client supports.
    /// </summary>
    public int MaxSchemaVersion { get; set; } = 1;

    /// <summary>
    /// Minimum detection strategy version this client supports.
    /// </summary>
    public string MinStrategyVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Maximum detection strategy version this client supports.
    /// </summary>
    public string MaxStrategyVersion { get; set; } = "2.0.0";
}
