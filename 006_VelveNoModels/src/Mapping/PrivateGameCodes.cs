namespace VelveNo.Models.Mapping;

/// <summary>
/// The code of a private game as read from the lobby screen. Whitespace is dropped and letters are
/// upper-cased, so "ab 12c" and "AB12C" are one code; anything that is not letters and digits is
/// refused rather than guessed.
/// </summary>
public static class PrivateGameCodes
{
    /// <summary>The canonical code, or <c>null</c> when the reading is blank or not a code.</summary>
    public static string? Normalize(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return null;
        }

        var compact = string.Concat(code.Where(c => !char.IsWhiteSpace(c))).ToUpperInvariant();
        return compact.All(char.IsLetterOrDigit) ? compact : null;
    }
}
