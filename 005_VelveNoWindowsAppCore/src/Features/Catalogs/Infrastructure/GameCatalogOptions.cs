namespace VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;
/// <summary>
/// Configuration options for game catalog loading and validation.
/// </summary>
public sealed class GameCatalogOptions
{
    /// <summary>
    /// Section name under which these settings are read from configuration; renaming it detaches
    /// any existing configuration values.
    /// </summary>
    public const string ConfigurationSection = "Catalogs";

    /// <summary>
    /// Minimum supported schema version. Defaults to 1.
    /// </summary>
    public int MinSchemaVersion { get; set; } = 1;

    /// <summary>
    /// Maximum supported schema version. Defaults to 2.
    /// </summary>
    public int MaxSchemaVersion { get; set; } = 2;

    /// <summary>
    /// Minimum fuzzy match score threshold. Defaults to 0.6.
    /// </summary>
    public double MinFuzzyScore { get; set; } = 0.6;

    /// <summary>
    /// Whether to enable fuzzy matching. Defaults to true.
    /// </summary>
    public bool EnableFuzzyMatching { get; set; } = true;
}
