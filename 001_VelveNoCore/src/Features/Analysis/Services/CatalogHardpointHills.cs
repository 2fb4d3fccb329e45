using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelveNo.Core.Features.Analysis.Services;

/// <summary>
/// The hills-in-rotation count per map (<c>game_id</c> → lookup key → count), from the embedded per-game catalogs
/// (<c>maps[]</c> with a positive <c>hardpoint_hills</c> integer; absent/null ⇒ map not in hardpoint rotation). Both the
/// map's catalog id and its display name key an entry (see <see cref="CatalogMapNames"/>).
/// </summary>
public static partial class CatalogHardpointHills
{
    private static readonly Lazy<IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>>> ByGame = new(Load);

    /// <summary>
    /// Hills in hardpoint rotation for a map (null ⇒ not in hardpoint rotation).
    /// </summary>
    public static int? Count(string? game, string? map)
    {
        if (string.IsNullOrWhiteSpace(game) || string.IsNullOrWhiteSpace(map)) return null;

        // Lookups trim the map but not the game; both keys compare case-insensitively, unlike
        // CatalogMapNames, which is ordinal.
        return ByGame.Value.TryGetValue(game, out var byMap) && byMap.TryGetValue(map.Trim(), out var count)
            ? count
            : null;
    }

    /// <summary>
    /// Rewrites a hill ordinal label (<c>Hill N</c>) into a <c>P#</c> rotation label via
    /// <see cref="RotationLabel(int,int?)"/>. Any other label (already <c>P#</c>, a bare number, or a non-numeric hill) —
    /// or an unknown rotation (null/0) — returns unchanged.
    /// </summary>
    public static string? RotationLabel(string? label, int? hillsInRotation)
    {
        if (label is null || hillsInRotation is null or <= 0) return label;

        // The regex allows at most three digits, so int.Parse cannot overflow; "Hill 0" matches
        // but gets null back and keeps its label.
        var match = OrdinalLabel().Match(label);
        return match.Success
            ? RotationLabel(int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), hillsInRotation) ?? label
            : label;
    }

    /// <summary>
    /// A 1-based play order as a rotation rung: <c>P1</c> on the first pass (<paramref name="playOrder"/> ∈ 1..H), cycling
    /// back to <c>P1</c> modulo H (18 hills ⇒ P5 = play 5, P6 = play 6, P1 = play 19). Null when the rotation is unknown.
    /// </summary>
    public static string? RotationLabel(int playOrder, int? hillsInRotation)
    {
        // Order 0 or below has no rung; returning null here lets the label overload fall back to
        // the original text.
        if (playOrder < 1 || hillsInRotation is null or <= 0) return null;
        // Maps the 1-based order into 1..H: with 18 hills, play 19 gives (18 % 18) + 1 = 1, so P1.
        return $"P{(playOrder - 1) % hillsInRotation.Value + 1}";
    }

    [GeneratedRegex(@"^Hill (\d{1,3})$", RegexOptions.CultureInvariant)]
    private static partial Regex OrdinalLabel();

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, int>> Load()
    {
        var assembly = typeof(CatalogHardpointHills).Assembly;
        var byGame = new Dictionary<string, IReadOnlyDictionary<string, int>>(StringComparer.OrdinalIgnoreCase);

        foreach (var resource in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(CatalogMapNames.ResourcePrefix, StringComparison.Ordinal) &&
                                 n.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            // Resource names come from the assembly itself, so the stream is taken as present.
            using var stream = assembly.GetManifestResourceStream(resource)!;
            using var document = JsonDocument.Parse(stream);
            var root = document.RootElement;

            if (!root.TryGetProperty("game_id", out var gameId) || gameId.GetString() is not { Length: > 0 } game ||
                !root.TryGetProperty("maps", out var maps) || maps.ValueKind != JsonValueKind.Array)
                continue;

            var byMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var map in maps.EnumerateArray())
            {
                // A missing, non-integer, out-of-range or below-1 count skips the map, so only
                // maps with a usable positive count are keyed.
                if (!map.TryGetProperty("hardpoint_hills", out var hills) || hills.ValueKind != JsonValueKind.Number ||
                    !hills.TryGetInt32(out var count) || count < 1)
                    continue;

                // Id and display name share one dictionary, so a display name equal to another
                // map's id overwrites that entry; the later write wins.
                if (map.TryGetProperty("id", out var id) && id.GetString() is { Length: > 0 } mapId)
                    byMap[mapId] = count;

                if (map.TryGetProperty("display_name", out var displayName) &&
                    displayName.GetString() is { Length: > 0 } name)
                    byMap[name] = count;
            }

            // A second resource with the same game_id replaces the earlier one's maps instead of
            // merging.
            byGame[game] = byMap;
        }

        return byGame;
    }
}
