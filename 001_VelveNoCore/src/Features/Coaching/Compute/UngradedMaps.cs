using VelveNo.Core.Features.Analysis.Services;

namespace VelveNo.Core.Features.Coaching.Compute;

/// <summary>
/// Maps whose matches are not graded. A map counts as graded when it is one of its game's catalog
/// maps (its id, or a name that normalizes to that id); a game without catalog data grades every map.
/// </summary>
public static class UngradedMaps
{
    /// <summary>Why the map is not graded in the game, or null when it is (or when either is blank).</summary>
    public static string? Note(string? game, string? map)
    {
        var mapId = AnalysisQueueMessage.NormalizeMapId(map);
        if (mapId is null || string.IsNullOrWhiteSpace(game) || !CatalogMapNames.Games.Contains(game))
            return null;

        return CatalogMapNames.DisplayName(game, mapId) is null
            ? $"{map!.Trim()} is not a {game} catalog map, so it has no graded baseline."
            : null;
    }
}
