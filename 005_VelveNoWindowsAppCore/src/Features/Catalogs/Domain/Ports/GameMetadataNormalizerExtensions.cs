using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

/// <summary>
/// Convenience methods layered on <see cref="IGameMetadataNormalizer"/>.
/// </summary>
public static class GameMetadataNormalizerExtensions
{
    /// <summary>The canonical mode name, with its variant prefix where the catalogue defines one ("Season USA", "Elite Team FFA").</summary>
    public static async ValueTask<string> GetModeDisplayNameAsync(this IGameMetadataNormalizer normalizer, string gameId, string? modeId, string? modeVariant, CancellationToken ct = default)
    {
        // A null modeId is passed through to the normalizer as-is.
        string display = await normalizer.GetModeDisplayNameAsync(gameId, modeId!, ct);
        // With no variant, or an empty name, the name is returned unchanged and no prefix lookup
        // is made.
        if (string.IsNullOrWhiteSpace(modeVariant) || string.IsNullOrWhiteSpace(display)) return display;

        string prefix = await normalizer.GetModeVariantPrefixAsync(gameId, modeVariant, ct);
        return WithPrefix(prefix, display);
    }
    
    /// <summary>
    /// Pure, for tests: the prefix goes in front of the name unless the name
    /// already carries it, so a catalogue author who folds the variant into
    /// the mode's own name is never shown "Elite Elite ...".
    /// </summary>
    public static string WithPrefix(string? prefix, string display)
    {
        if (string.IsNullOrWhiteSpace(prefix) || string.IsNullOrWhiteSpace(display)) return display;
        // The trailing space makes "Elite" match "Elite Team FFA" but not "Elitebox"; case is
        // ignored.
        if (display.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase)) return display;
        // E.g. prefix "Elite" and "Team FFA" give "Elite Team FFA".
        return prefix + " " + display;
    }
}
