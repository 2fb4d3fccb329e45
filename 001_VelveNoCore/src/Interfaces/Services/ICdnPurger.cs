/*
 * Asks the CDN to purge a batch of absolute URLs, asynchronously and cancellably.
 */
namespace VelveNo.Core.Interfaces.Services;

public interface ICdnPurger
{
    Task PurgeUrlsAsync(IReadOnlyList<string> absoluteUrls, CancellationToken ct);
}
