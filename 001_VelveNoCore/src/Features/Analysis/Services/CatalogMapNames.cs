using System.Text.Json;

namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// Each map's catalog <c>display_name</c> (<c>game_id</c> → map <c>id</c> → display name), for mapping a map id to the
/// display name the rest of the product shows. Absent/blank ids and display names are omitted. Reads the embedded
/// per-game catalogs.
/// </summary>
public static class CatalogMapNames
{
    internal const string ResourcePrefix = "VelveNo.Core.Catalogs.";

    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>>> ByGame = new(Load);

    /// <summary>
    /// The catalog display name for a map id in a game, or null when unknown.
    /// </summary>
    public static string? DisplayName(string? game, string? mapId)
    {
        if (string.IsNullOrWhiteSpace(game) || string.IsNullOrWhiteSpace(mapId)) return null;

        // Game and map id both match ordinally here, so case must match the catalog exactly, and
        // neither is trimmed.
        return ByGame.Value.TryGetValue(game, out var byId) && byId.TryGetValue(mapId, out var name) ? name : null;
    }

    /// <summary>Every <c>game_id</c> with embedded catalog data.</summary>
    public static IReadOnlyCollection<string> Games => ByGame.Value.Keys.ToList();

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> Load()
    {
        var assembly = typeof(CatalogMapNames).Assembly;
        // Ordinal keys here, while CatalogHardpointHills and CatalogModes ignore case for game_id;
        // the same game can resolve differently across them.
        var byGame = new Dictionary<string, IReadOnlyDictionary<string, string>>(StringComparer.Ordinal);

        foreach (var resource in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) &&
                                 n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;

            if (!root.TryGetProperty("game_id", out var gameId) || gameId.GetString() is not { Length: > 0 } game ||
                !root.TryGetProperty("maps", out var maps) || maps.ValueKind != JsonValueKind.Array)
                continue;

            var byId = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var map in maps.EnumerateArray())
            {
                // A map is kept only when both id and display name are non-empty strings; a
                // duplicate id keeps the last display name.
                if (map.TryGetProperty("id", out var id) && id.GetString() is { Length: > 0 } mapId &&
                    map.TryGetProperty("display_name", out var displayName) &&
                    displayName.GetString() is { Length: > 0 } name)
                    byId[mapId] = name;
            }

            // A later resource with the same game_id replaces the earlier map table.
            byGame[game] = byId;
        }

        return byGame;
    }
}
