using System;

namespace VelveNo.Models.Content;

/// <summary>
/// Extension methods for ContentType.
/// </summary>
public static class ContentTypeExtensions
{
	/// <summary>
	/// Converts a content type to its URL slug (folder/resource name).
	/// </summary>
	public static string ToSlug(this ContentType contentType) => contentType switch
	{
		ContentType.Catalog => "catalogs",
		ContentType.DetectionPolicy => "policies",
		ContentType.Achievements => "achievements",
		ContentType.Localization => "localization",
		ContentType.UpdateManifest => "updates",
		ContentType.TransitionTable => "transitions",
		_ => throw new ArgumentOutOfRangeException(nameof(contentType), contentType, $"Unknown content type: {contentType}")
	};

	/// <summary>
	/// Parses a slug back to ContentType.
	/// </summary>
	public static bool TryParseSlug(string? slug, out ContentType contentType)
	{
		// Unknown or null slugs fall back to Catalog, so callers must check the return value
		// rather than the out value.
		contentType = slug?.ToLowerInvariant() switch
		{
			"catalogs" => ContentType.Catalog,
			"policies" => ContentType.DetectionPolicy,
			"achievements" => ContentType.Achievements,
			"localization" => ContentType.Localization,
			"updates" => ContentType.UpdateManifest,
			"transitions" => ContentType.TransitionTable,
			_ => ContentType.Catalog
		};

		// This list must match the switch above and the values ToSlug returns, or a slug
		// round-trip fails.
		return slug?.ToLowerInvariant() is "catalogs" or "policies" or "achievements"
			or "localization" or "updates" or "transitions";
	}
}
