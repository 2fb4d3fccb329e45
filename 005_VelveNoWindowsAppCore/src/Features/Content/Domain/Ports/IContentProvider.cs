using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using VelveNo.Models.Content;

namespace VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;

/// <summary>
/// Generic port for getting and loading game content packs.
/// </summary>
/// <typeparam name="T">The model type specific to this content provider (e.g., CatalogContent).</typeparam>
public interface IContentProvider<T> where T : class
{
    /// <summary>
    /// Event raised whenever the currently loaded content for a given key changes.
    /// </summary>
    event EventHandler<ContentChangedEventArgs<T>>? ContentChanged;

    /// <summary>
    /// Gets the current content for the specified key, async-loading from store if not loaded.
    /// </summary>
    /// <param name="key">The content key (type + gameId + optional locale).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task containing the content, or throws if no content is loaded and fetch fails.</returns>
    /// <exception cref="Exception">Thrown if no content is available and no fallback exists.</exception>
    ValueTask<T> GetContentAsync(ContentKey key, CancellationToken ct = default);

    /// <summary>
    /// Gets the current content for the specified key synchronously.
    /// </summary>
    /// <param name="key">The content key.</param>
    /// <returns>The loaded content.</returns>
    /// <exception cref="InvalidOperationException">Thrown if no content is loaded in memory.</exception>
    T GetContent(ContentKey key);

    /// <summary>
    /// Tries to get the current content for the specified key synchronously.
    /// </summary>
    /// <param name="key">The content key.</param>
    /// <param name="content">Out content object.</param>
    /// <returns>True if loaded; otherwise, false.</returns>
    bool TryGetContent(ContentKey key, out T content);

    /// <summary>
    /// Gets whether content for the specified key is loaded in warm memory.
    /// </summary>
    bool IsLoaded(ContentKey key);

    /// <summary>
    /// Gets the version number of the loaded content, or empty string if not loaded.
    /// </summary>
    string GetVersion(ContentKey key);

    /// <summary>
    /// Gets the resolved provenance of the loaded content.
    /// </summary>
    ContentProvenance GetProvenance(ContentKey key);

    /// <summary>
    /// Tries to get the resolved provenance immutably. Returns false if not loaded.
    /// </summary>
    bool TryGetProvenance(ContentKey key, out ContentProvenance provenance);

    /// <summary>
    /// Gets the latest status of content loading or staging, allowing callers to dismiss stale notifications.
    /// </summary>
    /// <param name="key">The content key.</param>
    /// <returns>A content status snapshot.</returns>
    ContentStatus GetStatus(ContentKey key);

    /// <summary>
    /// Warms or adopts a staged version of the specified content key.
    /// </summary>
    Task WarmAsync(ContentKey key, CancellationToken ct = default);

    /// <summary>
    /// Gets all content keys that are currently loaded in warm memory.
    /// </summary>
    IReadOnlyCollection<ContentKey> GetLoadedKeys();

    /// <summary>
    /// Gets all content status statuses tracked by this provider.
    /// </summary>
    IReadOnlyCollection<ContentStatus> GetAllStatuses();

    /// <summary>
    /// Validates specific content data against the provider's local compilation constraints.
    /// </summary>
    ContentValidationResult Validate(T content);
}
