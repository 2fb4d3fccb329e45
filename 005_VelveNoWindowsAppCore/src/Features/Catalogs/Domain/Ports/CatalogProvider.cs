namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

public sealed record CatalogMatch(
    string Id,
    string DisplayName,
    CatalogEntityKind Kind,
    double Score);

/// <summary>
/// Score-limit resolution for any <see cref="ICatalogProvider"/>:
/// <list type="number">
///   <item>the catalogue's figure for (map, mode) when <paramref name="mapId"/> is given;</item>
///   <item>otherwise, or when the catalogue has no figure for the map, the
///         mode's own maximum score;</item>
///   <item><c>null</c> when <paramref name="modeId"/> is empty or the catalogue
///         records nothing; the caller then applies its own rule.</item>
/// </list>
/// </summary>
public static class CatalogScoreLimits
{
    /// <summary>The score a game in modeId on mapId ends at, or null when the catalogue does not record it.</summary>
    public static int? GetScoreLimit(this ICatalogProvider catalog, string? mapId, string? modeId, string? gameId)
    {
        // Without a mode nothing can be looked up, so null is returned even when a map is given.
        if (string.IsNullOrWhiteSpace(modeId)) return null;

        int? perMap = string.IsNullOrWhiteSpace(mapId)
            ? null
            : catalog.GetMapScoreLimit(mapId!, modeId!, gameId);

        // A per-map figure wins; a map with no figure falls back to the mode's maximum, e.g. null
        // for the map and 10 for the mode gives 10.
        return perMap ?? catalog.GetModeMaxScore(modeId!, gameId);
    }
}
