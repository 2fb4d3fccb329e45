/*
 * Fills in a missing map name on a match using the map id found in the analysis positions JSON. It
 * does nothing and returns null in five cases: the current name already normalizes to a usable map
 * id, the JSON fails to parse or validate, the JSON has no map id, or the catalog has no display
 * name for that game and id. Otherwise it writes the display name onto the match and returns it.
 */
using VelveNo.Models.Generated;
using VelveNo.Models.Mapping;

namespace VelveNo.Core.Features.Analysis.Services;

public static class AnalysisMapBackfill
{
    public static string? Apply(Match match, string? analysisPositionsJson)
    {
        ArgumentNullException.ThrowIfNull(match);

        if (AnalysisQueueMessage.NormalizeMapId(match.MapName) is not null)
        {
            return null;
        }

        if (!MatchPositionsDocument.TryParse(analysisPositionsJson, out var positions)
            || positions is null
            || positions.Validate() is not null)
        {
            return null;
        }

        var mapId = positions.MapId;
        if (string.IsNullOrEmpty(mapId))
        {
            return null;
        }

        var displayName = CatalogMapNames.DisplayName(match.Game, mapId);
        if (displayName is null)
        {
            return null;
        }

        match.MapName = displayName;
        return displayName;
    }
}
