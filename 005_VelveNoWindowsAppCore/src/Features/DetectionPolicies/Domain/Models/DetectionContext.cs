using System.Text.RegularExpressions;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain.Models;

/// <summary>
/// Represents the detection context for selecting appropriate policy rules.
/// Contains game environment information used to match policy rules.
/// </summary>
public sealed record DetectionContext
{
    /// <summary>
    /// Game locale/language (e.g., "en", "tr", "*" for all)
    /// </summary>
    public string Locale { get; init; }

    /// <summary>
    /// Game platform (e.g., "win64", "win32", "*" for all)
    /// </summary>
    public string Platform { get; init; }

    /// <summary>
    /// Renderer type (e.g., "d3d11", "d3d9", "dxgi", "unknown", "*")
    /// </summary>
    public string Renderer { get; init; }

    /// <summary>
    /// Aspect ratio (e.g., "16:9", "21:9", "32:9", "*")
    /// </summary>
    public string AspectRatio { get; init; }

    /// <summary>
    /// Vertical resolution in pixels (e.g., 1080, 1440, 2160)
    /// </summary>
    public int VerticalResolution { get; init; }

    /// <summary>
    /// Game theme (e.g., "dark", "light", "*")
    /// </summary>
    public string Theme { get; init; }

    /// <summary>
    /// Display profile (e.g., "standard", "ultrawide", "*")
    /// </summary>
    public string DisplayProfile { get; init; }

    /// <summary>
    /// Creates a detection context from known values with defaults.
    /// </summary>
    public DetectionContext(
        string? locale = null,
        string? platform = null,
        string? renderer = null,
        string? aspectRatio = null,
        int? verticalResolution = null,
        string? theme = null,
        string? displayProfile = null)
    {
        // With no locale given, the current UI culture name is used, e.g. "en-US" becomes "en-us";
        // an invariant culture yields an empty name, which Validate rejects.
        Locale = NormalizeLocale(locale ?? System.Globalization.CultureInfo.CurrentUICulture.Name);
        Platform = (platform ?? GetDefaultPlatform()).ToLowerInvariant();
        Renderer = (renderer ?? "unknown").ToLowerInvariant();
        // Pixel sizes in the known list are mapped to ratios, so "1920x1080" is stored as "16:9";
        // other sizes are not mapped and fail Validate.
        AspectRatio = NormalizeAspectRatio(aspectRatio ?? "16:9");
        VerticalResolution = verticalResolution ?? 1080;
        Theme = (theme ?? "dark").ToLowerInvariant();
        // The profile is derived after AspectRatio and VerticalResolution are set because it reads
        // both normalized values.
        DisplayProfile = (displayProfile ?? GetDisplayProfile(AspectRatio, VerticalResolution)).ToLowerInvariant();
        // Runs last so it checks the normalized values; an invalid context throws from the
        // constructor and is never returned.
        Validate();
    }

    /// <summary>
    /// Creates a detection context from environment detection.
    /// </summary>
    public static DetectionContext FromEnvironment()
    {
        return new DetectionContext();
    }

    private static readonly Regex AspectRatioPattern = new(
        @"^\d+:\d+$",
        RegexOptions.Compiled);

    /// <summary>
    /// Validates context fields and throws if invalid.
    /// </summary>
    public void Validate()
    {
        // Accepts 1 to 8640 lines inclusive; zero or negative heights are rejected.
        if (VerticalResolution <= 0 || VerticalResolution > 8640)
            throw new ArgumentException($"Invalid vertical resolution: {VerticalResolution}");

        // After normalization only digit:digit strings pass, so a "*" wildcard is not a valid
        // aspect ratio for a context.
        if (!AspectRatioPattern.IsMatch(AspectRatio))
            throw new ArgumentException($"Invalid aspect ratio format: {AspectRatio}");

        // Requires at least two characters, e.g. "en"; a one-letter or empty locale throws.
        if (string.IsNullOrWhiteSpace(Locale) || Locale.Length < 2)
            throw new ArgumentException($"Invalid locale: {Locale}");
    }

    /// <summary>
    /// Checks if this context matches a policy rule.
    /// Returns true if all non-wildcard conditions match.
    /// </summary>
    public bool Matches(RuleMatch match)
    {
        // Check locale (supports wildcard)
        if (!string.IsNullOrWhiteSpace(match.Locale) &&
            !MatchesPattern(Locale, match.Locale.ToLowerInvariant()))
            return false;

        // Check platform (exact match)
        if (!string.IsNullOrWhiteSpace(match.Platform) &&
            match.Platform != "*" &&
            !Platform.Equals(match.Platform.ToLowerInvariant()))
            return false;

        // Check renderer (exact match)
        if (!string.IsNullOrWhiteSpace(match.Renderer) &&
            match.Renderer != "*" &&
            !Renderer.Equals(match.Renderer.ToLowerInvariant()))
            return false;

        // Check aspect ratio (exact match after normalization)
        if (!string.IsNullOrWhiteSpace(match.AspectRatio) &&
            NormalizeAspectRatio(match.AspectRatio) != "*" &&
            !AspectRatio.Equals(NormalizeAspectRatio(match.AspectRatio)))
            return false;

        // Check resolution range
        if (match.ResolutionMin.HasValue &&
            VerticalResolution < match.ResolutionMin.Value)
            return false;

        // Both bounds are inclusive: with min 1080 and max 1440, heights 1080 and 1440 match.
        if (match.ResolutionMax.HasValue &&
            VerticalResolution > match.ResolutionMax.Value)
            return false;

        // Check theme (exact match)
        if (!string.IsNullOrWhiteSpace(match.Theme) &&
            match.Theme != "*" &&
            !Theme.Equals(match.Theme.ToLowerInvariant()))
            return false;

        // Check display profile (exact match)
        if (!string.IsNullOrWhiteSpace(match.DisplayProfile) &&
            match.DisplayProfile != "*" &&
            !DisplayProfile.Equals(match.DisplayProfile.ToLowerInvariant()))
            return false;

        // Fields left null or blank in the rule act as wildcards, so a rule with an empty match
        // applies to every context.
        return true;
    }

    /// <summary>
    /// Supports "*x*" (contains), "*x" (suffix), "x*" (prefix) and exact match. A lone "*" takes
    /// the suffix branch with an empty search, so it matches any value.
    /// </summary>
    private static bool MatchesPattern(string value, string pattern)
    {
        // Convert glob-style pattern to simple matching
        if (pattern.Length > 1 && pattern.StartsWith("*") && pattern.EndsWith("*"))
        {
            var search = pattern[1..^1];
            // Ordinal comparisons on already-lowercased values, e.g. pattern "*us*" matches
            // "en-us".
            return value.Contains(search);
        }
        if (pattern.StartsWith("*"))
        {
            var search = pattern[1..];
            return value.EndsWith(search);
        }
        if (pattern.EndsWith("*"))
        {
            var search = pattern[..^1];
            return value.StartsWith(search);
        }
        return value.Equals(pattern);
    }

    private static string NormalizeLocale(string locale)
    {
        // Unifies "en_US" and "en-US" to "en-us" so rule locales match either form.
        return locale.ToLowerInvariant().Replace('_', '-');
    }

    private static string NormalizeAspectRatio(string aspectRatio)
    {
        aspectRatio = aspectRatio.ToLowerInvariant().Trim();
        // Removes spaces around the colon so "16 : 9" compares equal to "16:9".
        aspectRatio = Regex.Replace(aspectRatio, @"\s*:\s*", ":");

        var normalized = aspectRatio switch
        {
            "1920x1080" or "2560x1440" or "3840x2160" => "16:9",
            "2560x1080" or "3440x1440" or "5120x2160" => "21:9",
            "3840x1080" or "5120x1440" => "32:9",
            "1920x1200" or "2560x1600" => "16:10",
            _ => aspectRatio
        };

        return normalized;
    }

    private static string GetDefaultPlatform()
    {
        return Environment.Is64BitOperatingSystem ? "win64" : "win32";
    }

    /// <summary>
    /// Ultrawide ratios take precedence over height, so 3440x1440 is "ultrawide", not "qhd"; 2160
    /// and above is "4k".
    /// </summary>
    private static string GetDisplayProfile(string aspectRatio, int verticalResolution)
    {
        if (aspectRatio is "21:9" or "32:9")
            return "ultrawide";

        if (verticalResolution >= 2160)
            return "4k";

        if (verticalResolution >= 1440)
            return "qhd";

        return "standard";
    }

    /// <summary>
    /// Gets a cache key for this context.
    /// </summary>
    public string GetCacheKey()
    {
        // Joins every field, so two contexts share a key only when all normalized values are
        // equal.
        return $"{Locale}:{Platform}:{Renderer}:{AspectRatio}:{VerticalResolution}:{Theme}:{DisplayProfile}";
    }

    /// <summary>
    /// String representation for debugging.
    /// </summary>
    public override string ToString()
    {
        return $"Locale={Locale}, Platform={Platform}, Renderer={Renderer}, " +
               $"AspectRatio={AspectRatio}, Resolution={VerticalResolution}p, " +
               $"Theme={Theme}, Profile={DisplayProfile}";
    }
}
