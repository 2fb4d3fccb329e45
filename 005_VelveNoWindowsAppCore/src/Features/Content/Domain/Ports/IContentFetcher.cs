using System.Threading;
using System.Threading.Tasks;
using VelveNo.Models.Content;

namespace VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;

/// <summary>
/// Describes the status of content fetch.
/// </summary>
public enum ContentFetchStatus
{
    /// <summary>
    /// Content was fetched successfully.
    /// </summary>
    Success,

    /// <summary>
    /// Content fetch failed (network error, CDN unavailable, etc.).
    /// </summary>
    Failed
}

/// <summary>
/// Port for fetching and resolving game content.
/// Handles CDN/API content fetching but does NOT handle high-level caching or validation.
/// </summary>
public interface IContentFetcher
{
    /// <summary>
    /// Gets the content types that this fetcher supports.
    /// </summary>
    ContentType[] SupportedTypes { get; }

    /// <summary>
    /// Fetches content for a given key and returns the result.
    /// Does NOT handle caching—that is the responsibility of the content provider.
    /// </summary>
    /// <param name="key">The content key (type + gameId + optional locale).</param>
    /// <param name="ct">Cancellation token.</param>
    /// <returns>A task containing the fetch result with status and metadata.</returns>
    Task<ContentFetchResult> FetchAsync(ContentKey key, CancellationToken ct);

    /// <summary>
    /// Checks whether this fetcher can handle the specified content key.
    /// </summary>
    /// <param name="key">The content key to check.</param>
    /// <returns>True if this fetcher supports this content type/game.</returns>
    bool SupportsKey(ContentKey key);
}
