namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Infrastructure;

/// <summary>
/// Configuration options for detection policy loading and compilation.
/// </summary>
public sealed class DetectionPolicyOptions
{
    public const string ConfigurationSection = "DetectionPolicies";

    /// <summary>
    /// Minimum supported strategy version for client validation.
    /// </summary>
    public string MinStrategyVersion { get; set; } = "1.0.0";

    /// <summary>
    /// Maximum supported strategy version for client validation.
    /// </summary>
    public string MaxStrategyVersion { get; set; } = "2.0.0";

    /// <summary>
    /// Whether to enable context-aware policy compilation.
    /// </summary>
    public bool EnableContextCompilation { get; set; } = true;

    /// <summary>
    /// Maximum number of compiled policies kept in the cache.
    /// </summary>
    public int MaxCompiledCacheSize { get; set; } = 100;
}
