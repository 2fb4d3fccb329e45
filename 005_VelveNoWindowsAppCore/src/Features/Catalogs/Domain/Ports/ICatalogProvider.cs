using VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Models;

namespace VelveNo.WindowsApp.Core.Features.Catalogs.Domain.Ports;

/// <summary>
/// Governs the types of catalog entities for disambiguation.
/// </summary>
public enum CatalogEntityKind
{
    /// <summary>
    /// No kind specified; matches against any catalog on the deployment.
    /// </summary>
    Any = 0,
    /// <summary>
    /// Playlist/ruleset kind.
    /// </summary>
    Playlist = 1,
    /// <summary>
    /// Mode kind.
    /// </summary>
    Mode = 2,
    /// <summary>
    /// Map kind.
    /// </summary>
    Map = 3,
    /// <summary>
    /// Term/glossary kind.
    /// </summary>
    Term = 4
}

/// <summary>
/// Domain port for looking up pack stable IDs and resolving free text.
/// The catalog represents one resolved language pack (no locale dimension on this API).
/// </summary>
/// <remarks>
/// Lifetime: singleton. <see cref="GetCatalogAsync"/>, <see cref="IsLoaded"/>, <see cref="GetCatalogVersion"/>
/// take an upstream <c>gameId</c> and resolve the matching directory under
/// <c>__ContentCache__/game-packs/catalogs/{gameId}/schema-v1/</c>. Each gameId carries a per-game
/// catalog; concurrent loads against distinct gameIds are safe. The <c>GetModeMaxScore</c> /
/// <c>GetMapScoreLimit</c> / <c>GetModeScoreKind</c> / <c>GetMapModeOverride</c> /
/// <c>GetGroundWarMarker</c> helpers operate on whatever catalog was last resolved for the gameId by
/// earlier calls; callers should <see cref="GetCatalogAsync"/> for the gameId first.
/// </remarks>
public interface ICatalogProvider
{
    /// <summary>
    /// Event raised when the loaded catalog changes.
    /// </summary>
    event EventHandler<CatalogChangedEventArgs>? CatalogChanged;

    /// <summary>
    /// Gets the current catalog for the specified game, async-loading from store if not loaded.
    /// </summary>
    ValueTask<IndexedCatalog> GetCatalogAsync(string gameId, CancellationToken ct = default);

    /// <summary>
    /// Gets whether a catalog is fully loaded in warm memory for the specified game.
    /// </summary>
    bool IsLoaded(string gameId);

    /// <summary>
    /// Gets the loaded catalog version string (e.g. game packs hash identifier), or an empty string if unloaded.
    /// </summary>
    string GetCatalogVersion(string gameId);

    /// <summary>
    /// Gets the supported schema version range (min, max).
    /// </summary>
    (int MinSchemaVersion, int MaxSchemaVersion) GetSupportedSchemaRange();

    /// <summary>
    /// Asynchronously resolves an input token (stable ID or display name) to a canonical stable ID.
    /// </summary>
    ValueTask<CatalogMatch> ResolveAsync(string input, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any, CancellationToken ct = default);

    /// <summary>
    /// Resolves an input token (stable ID or display name) to a canonical stable ID.
    /// Throws if no catalog is loaded.
    /// </summary>
    CatalogMatch Resolve(string input, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any);

    /// <summary>
    /// Asynchronously resolves a collection of input tokens in bulk.
    /// </summary>
    ValueTask<IReadOnlyList<CatalogMatch>> ResolveManyAsync(IEnumerable<string> inputs, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any, CancellationToken ct = default);

    /// <summary>
    /// Asynchronously returns the current-locale display text for a known stable ID.
    /// </summary>
    ValueTask<string> GetDisplayNameAsync(string stableId, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any, CancellationToken ct = default);

    /// <summary>
    /// Returns the current-locale display text for a known stable ID, or the ID itself if unresolvable.
    /// Throws if no catalog is loaded.
    /// </summary>
    string GetDisplayName(string stableId, string gameId, CatalogEntityKind kind = CatalogEntityKind.Any);

    /// <summary>
    /// Returns the playlist's numeric score cap, or null when the playlist has no cap (field absent).
    /// </summary>
    int? GetModeMaxScore(string modeId, string gameId);

    /// <summary>
    /// Returns the map's numeric score cap, or null when the map has no cap (field absent).
    /// </summary>
    int? GetMapScoreLimit(string mapId, string modeId, string gameId);

    /// <summary>
    /// Returns the playlist's score kind ("points" or "time").
    /// </summary>
    string GetModeScoreKind(string modeId, string gameId);

    /// <summary>
    /// Returns the map's mode override string, if any.
    /// </summary>
    string GetMapModeOverride(string mapId, string modeId, string gameId);

    /// <summary>
    /// Returns the map's Ground War marker.
    /// </summary>
    string GetGroundWarMarker(string mapId, string modeId, string gameId);
}
