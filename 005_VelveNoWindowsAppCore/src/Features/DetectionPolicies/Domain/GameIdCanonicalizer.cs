using System.Text.RegularExpressions;

namespace VelveNo.WindowsApp.Core.Features.DetectionPolicies.Domain;

/// <summary>
/// Normalizes raw game identifiers (from telemetry, file paths, or
/// configuration) into the canonical ID format.
/// </summary>
public static class GameIdCanonicalizer
{
    // Default to BO7 for generic COD detection to preserve backward compatibility
    private const int DefaultBlackOpsNumber = 7;

    // Regex to extract Black Ops number from a string
    private static readonly Regex BlackOpsRegex = new(
        @"black[\s\-]*ops[\s\-]*(\d+)",
        RegexOptions.Compiled);

    // Regex to extract Modern Warfare number
    private static readonly Regex ModernWarfareRegex = new(
        @"modern[\s\-]*warfare[\s\-]*(\d+)",
        RegexOptions.Compiled);

    // Regex to extract shorthand "bo7" format with word boundaries
    private static readonly Regex BoShorthandRegex = new(
        @"(?:^|[\s\-])bo[\s\-]*(\d+)(?:$|[\s\-])",
        RegexOptions.Compiled);

    // Regex to extract shorthand "mw4" format with word boundaries
    private static readonly Regex MwShorthandRegex = new(
        @"(?:^|[\s\-])mw[\s\-]*(\d+)(?:$|[\s\-])",
        RegexOptions.Compiled);

    // Regex to extract COD year from process name (e.g., "cod25-cod" -> 25)
    private static readonly Regex CodYearProcessRegex = new(
        @"^cod(\d{2})-cod$",
        RegexOptions.Compiled);

    // Mapping from COD year (last 2 digits) to canonical IDs
    // 24 = BO6, 25 = BO7, 26 = MW4
    private static readonly Dictionary<int, string> CodYearToCanonicalId = new()
    {
        { 24, "cod-bo6" },   // 2024 - Black Ops 6
        { 25, "cod-bo7" },   // 2025 - Black Ops 7
        { 26, "cod-mw4" }    // 2026 - Modern Warfare 4
    };

    /// <summary>
    /// Canonicalizes a raw game ID string to canonical ID format.
    /// Handles bare forms ("black ops 7"), shorthand ("bo7"),
    /// guide-slug forms ("bo1-prestige-farming-glitch"), and case variations.
    /// If no Black Ops number is found in a "cod" string, defaults to BO7.
    /// </summary>
    public static string Canonicalize(string gameId)
    {
        // Blank input maps to "unknown", which callers treat as unresolvable.
        if (string.IsNullOrWhiteSpace(gameId)) return "unknown";
        var lower = gameId.ToLowerInvariant().Trim();

        // Check for Warzone explicitly
        if (lower.Contains("warzone") || lower == "cod-wz" || lower.Contains("cod-warzone"))
        {
            return "cod-wz";
        }

        // Check for COD year format in process name (e.g., "cod25-cod")
        var yearMatch = CodYearProcessRegex.Match(lower);
        // Only the exact process-name form matches, for example "cod25-cod". A year missing from
        // the table maps by year minus 18, so "cod27-cod" gives "cod-bo9".
        if (yearMatch.Success && int.TryParse(yearMatch.Groups[1].Value, out var codYear))
        {
            if (CodYearToCanonicalId.TryGetValue(codYear, out var mappedId))
            {
                return mappedId;
            }
            // Fallback for unknown years - map to next Black Ops
            return $"cod-bo{2000 + codYear - 2018}";
        }

        // Check for Modern Warfare patterns
        var mwMatch = ModernWarfareRegex.Match(lower);
        // Check order matters: Warzone, then process year, then full Modern Warfare and Black Ops
        // names, then the shorthand forms, then generic COD. For example "black ops 6 warzone"
        // yields "cod-wz", and "modern warfare 3 black ops 6" yields "cod-mw3".
        if (mwMatch.Success)
        {
            return $"cod-mw{mwMatch.Groups[1].Value}";
        }

        // Try to extract Black Ops number
        var boMatch = BlackOpsRegex.Match(lower);
        if (boMatch.Success)
        {
            return $"cod-bo{boMatch.Groups[1].Value}";
        }

        // Check for shorthand "bo7" or "BO7" format with word boundaries
        var boShorthandMatch = BoShorthandRegex.Match(lower);
        // The shorthand needs a space, a hyphen or a string edge on both sides, so "bo1-prestige"
        // matches but "combo7" does not. A lone "bo7" alone only reaches this point because the
        // full-name patterns failed.
        if (boShorthandMatch.Success)
        {
            return $"cod-bo{boShorthandMatch.Groups[1].Value}";
        }

        // Check for shorthand "mw4" or "MW4" format with word boundaries
        var mwShorthandMatch = MwShorthandRegex.Match(lower);
        if (mwShorthandMatch.Success)
        {
            return $"cod-mw{mwShorthandMatch.Groups[1].Value}";
        }

        // For generic "cod" strings without a specific number, default to BO7
        // This preserves backward compatibility with existing code
        if (lower == "cod" || lower.Contains("call of duty") || lower.Contains("callofduty"))
        {
            // Any string containing "call of duty" with no number recognised above lands on BO7.
            return $"cod-bo{DefaultBlackOpsNumber}";
        }

        // Non-COD games: normalize to lowercase
        return lower switch
        {
            "val" or "valorant" or "valorant-episode" => "valorant",
            "cs2" or "counter-strike-2" or "counter-strike 2" or "cs" or "csgo" or "cs:go" or "counter-strike" or "cs2-premier" => "cs2",
            _ => lower
        };
    }

    /// <summary>
    /// Returns a display-friendly name for a canonical ID.
    /// </summary>
    public static string GetDisplayName(string canonicalGameId)
    {
        if (string.IsNullOrWhiteSpace(canonicalGameId)) return "Unknown Game";

        var lower = canonicalGameId.ToLowerInvariant();
        
        // COD games - use safe extraction
        var boMatch = Regex.Match(lower, @"^cod-bo(\d+)$");
        if (boMatch.Success)
        {
            return $"Call of Duty: Black Ops {boMatch.Groups[1].Value}";
        }

        var mwMatch = Regex.Match(lower, @"^cod-mw(\d+)$");
        if (mwMatch.Success)
        {
            return $"Call of Duty: Modern Warfare {mwMatch.Groups[1].Value}";
        }

        // Names not recognised here are returned as given, in their original casing, not
        // lowercased.
        return lower switch
        {
            "cod-wz" => "Call of Duty: Warzone",
            "cs2" => "Counter-Strike 2",
            "valorant" => "Valorant",
            _ => canonicalGameId 
        };
    }
}
