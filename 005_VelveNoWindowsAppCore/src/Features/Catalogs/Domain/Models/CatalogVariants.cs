namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

/// <summary>
/// Game-neutral catalog variant keys.
/// </summary>
public static class CatalogVariants
{
    /// <summary>
    /// Canonical variant key for Hardcore equivalents.
    /// </summary>
    public const string Hardcore = "hardcore";

    /// <summary>
    /// Canonical variant key for CDL equivalents.
    /// </summary>
    public const string Cdl = "cdl";
}
