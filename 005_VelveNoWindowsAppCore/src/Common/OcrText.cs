using System.Text;

namespace VelveNo.WindowsApp.Core.Common;

/// <summary>
/// Locale-agnostic normalization for OCR-derived game text.
///
/// OCR output is noisier than server search input: captions carry decorative separators
/// and casing, and diacritics are unreliable (they OCR inconsistently, and non-Latin scripts
/// arrive as mojibake). Every game-string match path goes through this type so the rules
/// cannot drift between search, snapping, and display stamping.
/// </summary>
public static class OcrText
{
    /// <summary>
    /// Lowercases, strips decorative separators and punctuation, and unifies diacritics.
    /// Interior spacing is preserved as a single space ("never ever" stays two words).
    /// </summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return string.Empty;

        // Lowercasing and diacritic removal happen before punctuation stripping; hyphen and
        // underscore become spaces, other marks vanish, so "Half-Life" gives "half life".
        var stripped = RemoveDiacritics(text.ToLowerInvariant().Trim())
            .Replace("-", " ")
            .Replace("_", " ")
            .Replace(".", "")
            .Replace(",", "")
            .Replace("'", "")
            .Replace("\"", "");

        var sb = new StringBuilder(stripped.Length);
        var lastWasSpace = false;
        foreach (var ch in stripped)
        {
            if (char.IsWhiteSpace(ch))
            {
                // Leading spaces are dropped because nothing is pending while the builder is
                // empty; trailing ones never emit since no character follows.
                lastWasSpace = sb.Length > 0;
                continue;
            }

            if (lastWasSpace)
            {
                sb.Append(' ');
                lastWasSpace = false;
            }

            sb.Append(ch);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Normalizes and strips every space. OCR routinely merges or splits the gap between
    /// words, so two readings of one title may differ only in spacing.
    /// </summary>
    public static string Compact(string? text) => Normalize(text).Replace(" ", string.Empty);

    /// <summary>
    /// Levenshtein-based similarity in 0–100 over normalized text. Takes the best of the
    /// normalized and space-free comparisons so spacing drift alone never lowers a match.
    /// </summary>
    public static int Similarity(string? a, string? b)
    {
        var spaced = StringSimilarity.GetSimilarityPercentage(Normalize(a), Normalize(b));
        var compact = StringSimilarity.GetSimilarityPercentage(Compact(a), Compact(b));
        // Taking the max means "never ever" against "neverever" scores as the compact comparison
        // does.
        return Math.Max(spaced, compact);
    }

    /// <summary>
    /// True when the (space-free, normalized) needle occurs inside the (space-free,
    /// normalized) haystack. Used for containment: a short title caption within a larger
    /// Steam accessibility line, or a caption with buttons merged on. An empty needle never
    /// matches, so spacing-only captions cannot stamp a library title.
    /// </summary>
    public static bool ContainsNormalized(string? haystack, string? needle)
    {
        var compactNeedle = Compact(needle);
        // An empty needle would be contained in every string, so it is rejected before Contains.
        return compactNeedle.Length > 0 && Compact(haystack).Contains(compactNeedle, StringComparison.Ordinal);
    }

    /// <summary>
    /// Strips combining marks from non-ASCII text so captions and server strings that
    /// disagree on accents compare equal. Returns the input unchanged when it is pure ASCII.
    /// </summary>
    public static string FoldDiacritics(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return text ?? string.Empty;

        // Fast path: pure ASCII needs no fold (keeps the common English case allocation-free).
        for (var i = 0; i < text.Length; i++)
        {
            // Any character above 127 means non-ASCII, so the full decomposition path is taken.
            if (text[i] > 127)
                return RemoveDiacritics(text);
        }

        return text;
    }

    /// <summary>
    /// Removes combining marks (accents/diacritics) and normalizes the result.
    /// </summary>
    public static string RemoveDiacritics(string text)
    {
        // FormD splits accented letters into base plus combining mark so the marks can be dropped;
        // FormC then recomposes what remains.
        var normalized = text.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new StringBuilder(normalized.Length);

        foreach (var ch in normalized)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(ch);
        }

        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }
}
