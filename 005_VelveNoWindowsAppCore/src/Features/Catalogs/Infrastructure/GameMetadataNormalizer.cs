using System.Threading;
using System.Threading.Tasks;
using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Infrastructure;

/// <summary>
/// Normalizes and formats game metadata for display using cached catalog data.
/// Provides map and mode name resolution with fallback to IDs.
/// </summary>
public sealed class GameMetadataNormalizer : IGameMetadataNormalizer
{
    /// <summary>
    /// All lookups go through this provider; this class holds no cache of its own.
    /// </summary>
    private readonly ICatalogProvider _catalogProvider;

    public GameMetadataNormalizer(ICatalogProvider catalogProvider)
    {
        _catalogProvider = catalogProvider;
    }

    /// <summary>
    /// Gets the display name for a map ID (synchronous, cache-only).
    /// Falls back to ID if not found in cache.
    /// </summary>
    /// <param name="gameId">Game identifier (e.g., "valorant", "cs2")</param>
    /// <param name="mapId">Map identifier (e.g., "ascent", "de_mirage")</param>
    /// <returns>Display name (e.g., "Mirage") or the ID if not found</returns>
    public string GetMapDisplayName(string gameId, string mapId)
    {
        // A null id returns an empty string and an empty id returns itself, without calling the
        // provider.
        if (string.IsNullOrEmpty(mapId))
            return mapId ?? string.Empty;

        // Use synchronous cache lookup
        return _catalogProvider.GetDisplayName(mapId, gameId, CatalogEntityKind.Map) ?? mapId;
    }

    /// <summary>
    /// Gets the display name for a mode ID (synchronous, cache-only).
    /// Falls back to ID if not found in cache.
    /// </summary>
    /// <param name="gameId">Game identifier (e.g., "valorant", "cs2")</param>
    /// <param name="modeId">Mode identifier (e.g., "competitive", "unrated")</param>
    /// <returns>Display name (e.g., "Competitive") or the ID if not found</returns>
    public string GetModeDisplayName(string gameId, string modeId)
    {
        if (string.IsNullOrEmpty(modeId))
            return modeId ?? string.Empty;

        // Use synchronous cache lookup
        return _catalogProvider.GetDisplayName(modeId, gameId, CatalogEntityKind.Mode) ?? modeId;
    }

    /// <summary>
    /// Gets the display name for a map ID asynchronously.
    /// Falls back to ID if not found.
    /// </summary>
    public async ValueTask<string> GetMapDisplayNameAsync(string gameId, string mapId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(mapId))
            return mapId ?? string.Empty;

        // The cancellation token is passed to the provider; the fallback to the raw id matches the
        // synchronous version.
        return await _catalogProvider.GetDisplayNameAsync(mapId, gameId, CatalogEntityKind.Map, ct) ?? mapId;
    }

    /// <summary>
    /// Gets the display name for a mode ID asynchronously.
    /// Falls back to ID if not found.
    /// </summary>
    public async ValueTask<string> GetModeDisplayNameAsync(string gameId, string modeId, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(modeId))
            return modeId ?? string.Empty;

        return await _catalogProvider.GetDisplayNameAsync(modeId, gameId, CatalogEntityKind.Mode, ct) ?? modeId;
    }

    /// <summary>
    /// Resolves a match's declared game variant id ("case", "plant") to its display prefix.
    /// Null when no variant is given or the catalog cannot resolve it.
    /// </summary>
    public async ValueTask<string?> GetModeVariantPrefixAsync(string gameId, string modeVariant, CancellationToken ct = default)
    {
        // Whitespace-only variants return null here, unlike the map and mode methods, which return
        // the raw id.
        if (string.IsNullOrWhiteSpace(modeVariant))
            return null;

        var catalog = await _catalogProvider.GetCatalogAsync(gameId, ct);
        // Null when the catalog for this game cannot be loaded, as well as when the variant does
        // not resolve.
        return catalog?.GetModeVariantPrefix(modeVariant);
    }
}
