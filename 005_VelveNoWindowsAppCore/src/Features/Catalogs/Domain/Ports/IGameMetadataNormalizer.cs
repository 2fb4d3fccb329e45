using System.Threading;
using System.Threading.Tasks;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

/// <summary>
/// Port for normalizing and resolving game-specific metadata.
/// </summary>
/// <remarks>
/// Lifetime: singleton. Each <c>gameId</c> argument selects whichever catalog the deployment has
/// wired for that game; the normalizer has no other per-game state. Methods are thread-safe.
/// </remarks>
public interface IGameMetadataNormalizer
{
    /// <summary>
    /// Gets the localized display name for a map ID.
    /// </summary>
    /// <param name="gameId">The upstream game identifier (e.g. "cod", "rl").</param>
    /// <param name="mapId">The internal map ID key.</param>
    /// <returns>The display name.</returns>
    string GetMapDisplayName(string gameId, string mapId);

    /// <summary>
    /// Gets the localized display name for a mode ID.
    /// </summary>
    /// <param name="gameId">The upstream game identifier (e.g. "cod", "rl").</param>
    /// <param name="modeId">The internal mode ID key.</param>
    /// <returns>The display name.</returns>
    string GetModeDisplayName(string gameId, string modeId);

    /// <summary>
    /// Asynchronously returns the display name for the given map ID.
    /// </summary>
    ValueTask<string> GetMapDisplayNameAsync(string gameId, string mapId, CancellationToken ct = default);

    /// <summary>
    /// Asynchronously returns the display name for the given mode ID.
    /// </summary>
    ValueTask<string> GetModeDisplayNameAsync(string gameId, string modeId, CancellationToken ct = default);

    /// <summary>
    /// Returns the current-locale variant prefix text for the specified mode variant.
    /// </summary>
    ValueTask<string> GetModeVariantPrefixAsync(string gameId, string modeVariant, CancellationToken ct = default);
}
