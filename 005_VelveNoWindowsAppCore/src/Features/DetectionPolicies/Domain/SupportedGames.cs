using VelveNo.Models;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;

/// <summary>
/// The single authority for which games VelveNo actively supports.
///
/// Membership is keyed on the canonical ID, which <see cref="GameIdCanonicalizer"/>
/// produces for every spelling/alias of a title.
/// </summary>
public static class SupportedGames
{
    /// <summary>
    /// Canonical IDs the client actively supports.
    /// </summary>
    public static readonly IReadOnlyList<string> CanonicalIds =
    [
        "cod-bo6",
        "cod-bo7",
        "cod-mw4",
    ];

    /// <summary>
    /// True when the given raw game name / id refers to a game VelveNo actively supports.
    /// </summary>
    public static bool IsSupported(string? gameNameOrId)
    {
        if (string.IsNullOrWhiteSpace(gameNameOrId))
            return false;

        var canonical = GameIdCanonicalizer.Canonicalize(gameNameOrId);
        // The match is case-insensitive, though Canonicalize already lowercases its output.
        // Warzone ("cod-wz") is recognised by Canonicalize but is not in this list.
        return CanonicalIds.Contains(canonical, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Filters a set of game definitions (e.g. from the content store) down to the
    /// games VelveNo actively supports, matched against each definition's GameName.
    /// </summary>
    public static IReadOnlyList<GameDefinition> Watched(IEnumerable<GameDefinition> definitions)
        => definitions.Where(d => IsSupported(d.GameName)).ToList().AsReadOnly();
}
