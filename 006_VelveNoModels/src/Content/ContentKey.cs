using System.Text.RegularExpressions;

namespace VelveNo.Models.Content;

/// <summary>
/// Strongly-typed content key for analysis config resources.
/// </summary>
public sealed record ContentKey
{
    /// <summary>
    /// Requires an alphanumeric first and last character with hyphens only inside, so "a-b" passes
    /// while "-ab", "ab-" and single-character identifiers do not.
    /// </summary>
    private static readonly Regex IdentifierPattern = new(@"^[a-z0-9]([a-z0-9\-]*[a-z0-9])?$", RegexOptions.Compiled);
    private static readonly char[] InvalidChars = Path.GetInvalidFileNameChars()
        .Concat(new[] { '/', '\\', '.', ' ' })
        .Distinct()
        .ToArray();

    /// <summary>
    /// Gets the content type.
    /// </summary>
    public ContentType Type { get; }

    /// <summary>
    /// Gets the content identifier.
    /// </summary>
    public string Identifier { get; }

    private ContentKey(ContentType type, string identifier)
    {
        Type = type;
        Identifier = identifier;
    }

    /// <summary>
    /// Creates a validated content key.
    /// </summary>
    /// <param name="type">Content type.</param>
    /// <param name="identifier">Content identifier.</param>
    /// <returns>Validated content key.</returns>
    public static ContentKey Create(ContentType type, string identifier)
    {
        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new ArgumentException("Identifier cannot be null or whitespace", nameof(identifier));
        }

        // Normalize to lowercase
        identifier = identifier.ToLowerInvariant().Trim();

        // Length check
        if (identifier.Length < 2 || identifier.Length > 64)
        {
            throw new ArgumentException($"Identifier must be 2-64 characters: {identifier}", nameof(identifier));
        }

        // No path traversal
        if (identifier.Contains("..") || identifier.StartsWith('/') || identifier.EndsWith('/'))
        {
            throw new ArgumentException($"Identifier contains invalid path sequences: {identifier}", nameof(identifier));
        }

        // No special characters
        if (identifier.Any(c => InvalidChars.Contains(c)))
        {
            throw new ArgumentException($"Identifier contains invalid characters: {identifier}", nameof(identifier));
        }

        // Alphanumeric + hyphens only
        if (!IdentifierPattern.IsMatch(identifier))
        {
            throw new ArgumentException($"Identifier must match pattern [a-z0-9-]: {identifier}", nameof(identifier));
        }

        return new ContentKey(type, identifier);
    }

    /// <summary>
    /// Gets the storage path for local filesystem or cloud storage.
    /// </summary>
    /// <param name="versionPrefix">Version prefix (default: v1).</param>
    /// <returns>Storage path (e.g., "v1/hints/aim.json").</returns>
    public string GetStoragePath(string? versionPrefix = null)
    {
        // Identifier contains no '/' or '.', so the path always has exactly three segments, e.g.
        // "v1/hints/aim.json".
        var prefix = versionPrefix ?? "v1";
        var slug = Type.ToSlug();
        return $"{prefix}/{slug}/{Identifier}.json";
    }

    /// <summary>
    /// Gets the cache key string.
    /// </summary>
    /// <returns>Cache key (e.g., "BotDetectionHint:aim").</returns>
    public string GetCacheKey() => $"{Type}:{Identifier}";

    /// <summary>
    /// Parses a cache key string into a ContentKey.
    /// </summary>
    /// <param name="key">Cache key string (e.g., "BotDetectionHint:aim").</param>
    /// <returns>Content key.</returns>
    public static ContentKey Parse(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("Key cannot be null or whitespace", nameof(key));
        }

        // Splitting on the first colon only means any later colon stays in the identifier and is
        // rejected by Create.
        var parts = key.Split(':', 2);
        if (parts.Length != 2)
        {
            throw new ArgumentException($"Invalid content key format: {key}", nameof(key));
        }

        if (!Enum.TryParse<ContentType>(parts[0], ignoreCase: true, out var type))
        {
            throw new ArgumentException($"Unknown content type: {parts[0]}", nameof(key));
        }

        // The identifier goes back through Create, so a parsed key obeys the same rules and
        // normalisation as a created one.
        return Create(type, parts[1]);
    }

    /// <summary>
    /// Attempts to parse a cache key string into a ContentKey.
    /// </summary>
    /// <param name="key">Cache key string.</param>
    /// <param name="result">Parsed content key.</param>
    /// <returns>True if parsing succeeded.</returns>
    public static bool TryParse(string key, out ContentKey? result)
    {
        result = null;

        if (string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        try
        {
            result = Parse(key);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the cache key string representation.
    /// </summary>
    public override string ToString() => GetCacheKey();

    /// <summary>
    /// Returns the storage path representation.
    /// </summary>
    public string ToPathString() => GetStoragePath();
}
