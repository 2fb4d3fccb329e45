using System.Text.Json;

namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// The game modes a game is played in, from the embedded per-game catalogs (<c>game_id</c> → <c>modes[].id</c>; ids
/// only). Reads the files <see cref="CatalogMapNames"/> reads.
/// </summary>
public static class CatalogModes
{
    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlySet<string>>> ByGame = new(Load);

    /// <summary>
    /// Whether a game is played in the mode. <c>false</c> for a blank mode id; <c>true</c> when the game is unknown
    /// (never false-flag over missing catalog data).
    /// </summary>
    public static bool Offers(string? game, string? modeId)
    {
        if (string.IsNullOrWhiteSpace(modeId)) return false;
        var modes = ModeIds(game);
        // An unknown or blank game returns true, since ModeIds gives null for it; only a known
        // game can rule a mode out.
        return modes is null || modes.Contains(modeId);
    }

    /// <summary>
    /// A game's mode ids, or <c>null</c> when it has no bundled catalog data.
    /// </summary>
    public static IReadOnlySet<string>? ModeIds(string? game) =>
        !string.IsNullOrWhiteSpace(game) && ByGame.Value.TryGetValue(game, out var modes)
            ? modes
            : null;

    private static IReadOnlyDictionary<string, IReadOnlySet<string>> Load()
    {
        var assembly = typeof(CatalogModes).Assembly;
        var byGame = new Dictionary<string, IReadOnlySet<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var resource in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(CatalogMapNames.ResourcePrefix, StringComparison.Ordinal) &&
                                 n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;

            // A catalog with no modes array is skipped entirely, so its game counts as unknown and
            // Offers accepts every mode for it.
            if (!root.TryGetProperty("game_id", out var gameId) || gameId.GetString() is not { Length: > 0 } game ||
                !root.TryGetProperty("modes", out var modes) || modes.ValueKind != JsonValueKind.Array)
                continue;

            // Mode ids compare ordinally, so case must match the catalog; duplicates collapse in
            // the set.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var mode in modes.EnumerateArray())
            {
                if (mode.TryGetProperty("id", out var id) && id.GetString() is { Length: > 0 } modeId)
                    ids.Add(modeId);
            }

            // A later resource with the same game_id replaces the earlier mode set.
            byGame[game] = ids;
        }

        return byGame;
    }
}
