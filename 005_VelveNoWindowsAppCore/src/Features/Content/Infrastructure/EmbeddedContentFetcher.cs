/*
 * Serves content items from manifest resources of the executing assembly. The constructor indexes
 * resource names into a lookup keyed by type slug and identifier. FetchAsync resolves a key
 * through that index, falling back to a substring search of all names, then returns a seekable
 * stream with its lowercase hex SHA-256 hash.
 */
using Microsoft.Extensions.Logging;
using VelveNo.Models.Content;
using VelveNo.WindowsApp.Core.Features.Content.Domain.Ports;
using System.Reflection;
using System.Security.Cryptography;

namespace VelveNo.WindowsApp.Core.Features.Content.Infrastructure;

/// <summary>
/// Content fetcher for built-in content embedded directly in the application assembly.
/// </summary>
public sealed class EmbeddedContentFetcher : IContentFetcher
{
    private readonly ILogger<EmbeddedContentFetcher> _logger;
    private readonly System.Reflection.Assembly _assembly;
    /// <summary>
    /// Case-insensitive map from "slug.identifier" to full resource name, built once and never
    /// changed.
    /// </summary>
    private readonly Dictionary<string, string> _resourceMap;

    public EmbeddedContentFetcher(ILogger<EmbeddedContentFetcher> logger)
    {
        _logger = logger;
        _assembly = System.Reflection.Assembly.GetExecutingAssembly();
        _resourceMap = BuildResourceMap();
    }

    public ContentType[] SupportedTypes => [ContentType.Catalog, ContentType.DetectionPolicy, ContentType.TransitionTable];

    public async Task<ContentFetchResult> FetchAsync(ContentKey key, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var resourceName = GetResourceName(key);
        if (resourceName == null)
        {
            return ContentFetchResult.Failed($"No embedded resource found for key: {key}");
        }

        try
        {
            var resourceStream = _assembly.GetManifestResourceStream(resourceName);
            if (resourceStream == null)
            {
                return ContentFetchResult.Failed($"Resource stream not found: {resourceName}");
            }

            // Hashing consumes the stream and it must then be rewound, so a non-seekable stream is
            // copied into memory first.
            if (!resourceStream.CanSeek)
            {
                var memoryStream = new MemoryStream();
                await resourceStream.CopyToAsync(memoryStream, ct);
                resourceStream.Dispose();
                resourceStream = memoryStream;
            }

            resourceStream.Position = 0;

            var hash = await SHA256.HashDataAsync(resourceStream, ct);
            var computedHash = Convert.ToHexString(hash).ToLowerInvariant();
            // Rewind after hashing so the caller reads from the start; the stream's ownership
            // passes to the result.
            resourceStream.Position = 0;

            _logger.LogDebug("Fetched embedded resource for {Key}: {ResourceName}", key, resourceName);

            return ContentFetchResult.Success(resourceStream, computedHash);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to fetch embedded resource for {Key}", key);
            return ContentFetchResult.Failed(ex.Message);
        }
    }

    public bool SupportsKey(ContentKey key)
    {
        // True only when the type is in SupportedTypes and a resource name is found.
        return SupportedTypes.Contains(key.Type) && GetResourceName(key) != null;
    }

    private Dictionary<string, string> BuildResourceMap()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var resourceName in _assembly.GetManifestResourceNames())
        {
            if (resourceName.Contains(".Content.Embedded."))
            {
                // Example: "App.Content.Embedded.catalog.games.json" splits so parts[^2] is
                // "games" and parts[^3] is "catalog", giving key "catalog.games".
                var parts = resourceName.Split('.');
                if (parts.Length >= 3)
                {
                    var filename = parts[^2];
                    var type = parts[^3];
                    var key = $"{type}.{filename}";
                    // A later resource with the same type and filename replaces the earlier entry.
                    map[key] = resourceName;
                }
            }
        }

        return map;
    }

    private string? GetResourceName(ContentKey key)
    {
        var slug = key.Type.ToSlug();
        var identifier = key.Identifier;

        var lookupKey = $"{slug}.{identifier}";
        if (_resourceMap.TryGetValue(lookupKey, out var resourceName))
        {
            return resourceName;
        }

        // Fallback when the map has no entry: scans every resource name for the pattern, ignoring
        // case, and takes the first match.
        var pattern = $"Content.Embedded.{slug}.{identifier}.json";
        return _assembly.GetManifestResourceNames()
            .FirstOrDefault(n => n.Contains(pattern, StringComparison.OrdinalIgnoreCase));
    }
}
