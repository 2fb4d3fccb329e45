/*
 * Checks a display name in a fixed order: trimmed length, allowed characters and punctuation
 * placement, then the reserved-name list, then the denylist, and stops at the first failure. The
 * first two checks report only a reason, while a list match also carries the matched term as the
 * rule id. List matching never looks at the raw name but at up to three strings built by
 * NormalizeForMatching: a compacted one for substring entries, a space-bounded one for whole-word
 * entries, and, for reserved names only, a space-bounded one taken after trailing digits are cut
 * from each word.
 */
using System.Globalization;
using System.Text;

namespace VelveNo.Core.Moderation;

public static class UserNameModerationRules
{
    /// <summary>
    /// Both bounds count UTF-16 chars of the trimmed name, so "a" is TooShort and 51 chars is
    /// TooLong.
    /// </summary>
    public const int MaxLength = 50;
    public const int MinLength = 2;

    /// <summary>
    /// Also the split set in TrimTrailingDigitsPerWord, so adding a character here changes both
    /// what a name may contain and where words break.
    /// </summary>
    private static readonly char[] AllowedPunctuation = [' ', '-', '_', '.', '\''];

    /// <summary>
    /// Checked before the denylist, so a name hitting both lists is reported as
    /// ReservedOrImpersonation; the single substring entry also catches names like "velvenofan".
    /// </summary>
    public static readonly IReadOnlyList<DenylistEntry> DefaultReservedNames =
    [
        new("velveno", DenylistMatchMode.Substring), new("admin", DenylistMatchMode.WholeWord),
        new("administrator", DenylistMatchMode.WholeWord), new("support", DenylistMatchMode.WholeWord),
        new("staff", DenylistMatchMode.WholeWord), new("mod", DenylistMatchMode.WholeWord),
        new("moderator", DenylistMatchMode.WholeWord), new("official", DenylistMatchMode.WholeWord),
        new("system", DenylistMatchMode.WholeWord), new("root", DenylistMatchMode.WholeWord),
        new("help", DenylistMatchMode.WholeWord), new("billing", DenylistMatchMode.WholeWord),
        new("security", DenylistMatchMode.WholeWord)
    ];

    /// <summary>
    /// Offensive terms, stored in normalized (lowercase, accent- and homoglyph-folded) form
    /// matching <see cref="DefaultReservedNames"/>. (See
    /// <see cref="DenylistEntry.Term"/> for what normalization does and doesn't cover.)
    /// </summary>
    public static readonly IReadOnlyList<DenylistEntry> DefaultDenylist =
    [
        new("fuck", DenylistMatchMode.Substring), new("shit", DenylistMatchMode.Substring),
        new("bitch", DenylistMatchMode.Substring), new("cunt", DenylistMatchMode.Substring),
        new("asshole", DenylistMatchMode.Substring), new("bastard", DenylistMatchMode.Substring),
        new("nigger", DenylistMatchMode.Substring), new("nigga", DenylistMatchMode.Substring),
        new("faggot", DenylistMatchMode.Substring), new("whore", DenylistMatchMode.Substring),
        new("slut", DenylistMatchMode.Substring),
        new("fag", DenylistMatchMode.WholeWord), new("retard", DenylistMatchMode.WholeWord),
        new("cock", DenylistMatchMode.WholeWord), new("cum", DenylistMatchMode.WholeWord),
        new("ass", DenylistMatchMode.WholeWord)
    ];

    /// <summary>
    /// Uses the built-in lists; the overload below lets a caller supply its own.
    /// </summary>
    public static UserNameValidationResult Evaluate(string? name) =>
        Evaluate(name, DefaultReservedNames, DefaultDenylist);

    public static UserNameValidationResult Evaluate(
        string? name,
        IReadOnlyList<DenylistEntry> reservedNames,
        IReadOnlyList<DenylistEntry> denylist)
    {
        // Null lists throw, while a null or blank name returns Empty instead.
        ArgumentNullException.ThrowIfNull(reservedNames);
        ArgumentNullException.ThrowIfNull(denylist);

        var candidate = name?.Trim() ?? string.Empty;
        if (candidate.Length == 0)
            return UserNameValidationResult.Invalid(UserNameRejectionReason.Empty);

        if (candidate.Length < MinLength)
            return UserNameValidationResult.Invalid(UserNameRejectionReason.TooShort);

        if (candidate.Length > MaxLength)
            return UserNameValidationResult.Invalid(UserNameRejectionReason.TooLong);

        foreach (var ch in candidate)
        {
            if (!IsAllowedChar(ch))
                return UserNameValidationResult.Invalid(UserNameRejectionReason.InvalidCharacters);
        }

        // Any Unicode letter or digit counts here, not only ASCII.
        if (!char.IsLetterOrDigit(candidate[0]) || !char.IsLetterOrDigit(candidate[^1]))
            return UserNameValidationResult.Invalid(UserNameRejectionReason.LeadingOrTrailingPunctuation);

        // Rejects any two adjacent non-alphanumerics, so "a--b" and "a. b" fail; with the edge
        // check above, each punctuation mark sits alone between letters or digits.
        for (var i = 1; i < candidate.Length; i++)
        {
            if (!char.IsLetterOrDigit(candidate[i - 1]) && !char.IsLetterOrDigit(candidate[i]))
                return UserNameValidationResult.Invalid(UserNameRejectionReason.RepeatedPunctuation);
        }

        // One normalized string for substring matching and a boundary-preserving one for
        // whole-word matching: a compacted string has no word boundaries left (e.g.
        // "majestic rock" → "majesticrock"), so whole-word entries must be matched against
        // space-bounded text. A digit-strip pass lets per-word trailing-digit suffixes
        // ("staff14", "admin7") match reserved names through the same whole-word matcher.
        var normalized = NormalizeForMatching(candidate, preserveWordBoundaries: false);
        var wordBounded = NormalizeForMatching(candidate, preserveWordBoundaries: true);
        // Needed because the homoglyph map turns digits into letters: "staff14" normalizes to
        // "staffia", which no longer equals "staff", while the trimmed copy gives "staff" and
        // matches.
        var wordBoundedTrimmed = NormalizeForMatching(TrimTrailingDigitsPerWord(candidate), preserveWordBoundaries: true);

        foreach (var reserved in reservedNames)
        {
            // Substring entries use the compacted form, so "majestic rock" becomes "majesticrock";
            // whole-word entries need an exact token.
            bool matches = reserved.Mode switch
            {
                DenylistMatchMode.Substring => normalized.Contains(reserved.Term, StringComparison.Ordinal),
                _ => ContainsWholeWord(wordBounded, reserved.Term)
                     || ContainsWholeWord(wordBoundedTrimmed, reserved.Term)
            };

            // The first matching entry in list order decides, and its stored term becomes the
            // RuleId.
            if (matches)
                return UserNameValidationResult.Invalid(UserNameRejectionReason.ReservedOrImpersonation, reserved.Term);
        }

        foreach (var blocked in denylist)
        {
            bool matches = blocked.Mode switch
            {
                DenylistMatchMode.Substring => normalized.Contains(blocked.Term, StringComparison.Ordinal),
                _ => ContainsWholeWord(wordBounded, blocked.Term)
            };

            if (matches)
                return UserNameValidationResult.Invalid(UserNameRejectionReason.Denylisted, blocked.Term);
        }

        return UserNameValidationResult.Valid();
    }

    private static bool IsAllowedChar(char ch) =>
        char.IsLetterOrDigit(ch) || Array.IndexOf(AllowedPunctuation, ch) >= 0;

    /// <summary>
    /// Strips trailing ASCII digits from each word of a name independently (splitting on
    /// <see cref="AllowedPunctuation"/>). Runs before whole-word matching so a suffixed
    /// impersonator slips through neither of two ways: "staff14" against space-only boundaries
    /// never surfaces "staff" as a whole word, and even with that fixed, "staff14" stays one
    /// unsplit token because the punctuation allowlist doesn't include digits.
    /// </summary>
    private static string TrimTrailingDigitsPerWord(string raw)
    {
        // Splitting on punctuation lets "mod_7" become "mod"; a word made only of digits is
        // dropped, so "12 admin" becomes "admin".
        var words = raw.Split(AllowedPunctuation, StringSplitOptions.RemoveEmptyEntries);
        var trimmed = new List<string>(words.Length);
        foreach (var word in words)
        {
            var end = word.Length;
            while (end > 0 && char.IsAsciiDigit(word[end - 1])) end--;
            if (end > 0) trimmed.Add(word[..end]);
        }

        return string.Join(' ', trimmed);
    }

    private static bool ContainsWholeWord(string spaceBoundedText, string term)
    {
        // A token must equal the term exactly and ordinally, so "admins" does not match "admin".
        var words = spaceBoundedText.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        foreach (var word in words)
        {
            if (string.Equals(word, term, StringComparison.Ordinal)) return true;
        }

        return false;
    }

    /// <summary>
    /// Maps Cyrillic and Greek look-alikes and common digit or symbol substitutions to Latin
    /// letters; keys are lowercase because lookup runs after lowercasing.
    /// </summary>
    private static readonly Dictionary<char, char> HomoglyphMap = new()
    {
        ['а'] = 'a', ['е'] = 'e', ['о'] = 'o', ['р'] = 'p', ['с'] = 'c',
        ['х'] = 'x', ['у'] = 'y', ['к'] = 'k', ['і'] = 'i', ['ј'] = 'j',
        ['ѕ'] = 's', ['м'] = 'm', ['н'] = 'h', ['т'] = 't', ['в'] = 'b',
        ['ο'] = 'o', ['ρ'] = 'p', ['υ'] = 'u', ['ν'] = 'v', ['ι'] = 'i',
        ['α'] = 'a',
        ['0'] = 'o', ['1'] = 'i', ['3'] = 'e', ['4'] = 'a', ['5'] = 's',
        ['7'] = 't', ['$'] = 's', ['@'] = 'a', ['!'] = 'i', ['|'] = 'i'
    };

    private static string NormalizeForMatching(string raw, bool preserveWordBoundaries)
    {
        // FormKC folds compatibility forms such as fullwidth letters and ligatures into their
        // plain equivalents.
        var formKC = raw.Normalize(NormalizationForm.FormKC);

        var sb = new StringBuilder(formKC.Length);
        foreach (var ch in formKC)
        {
            // Drops Format-category characters, such as zero-width joiners, that could hide a term
            // without showing.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.Format) sb.Append(ch);
        }

        // FormD splits accented letters into base letter plus combining marks, which the next loop
        // removes, so "é" written either way becomes "e".
        var stripped = sb.ToString().Normalize(NormalizationForm.FormD);
        var withoutMarks = new StringBuilder(stripped.Length);
        foreach (var ch in stripped)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) withoutMarks.Append(ch);
        }

        var beforeFold = withoutMarks.ToString().Normalize(NormalizationForm.FormC).ToLowerInvariant();

        var folded = new StringBuilder(beforeFold.Length);
        // Starting as true means a leading separator never emits a space, and any run of
        // separators collapses to one.
        bool lastWasSeparator = true;
        foreach (var ch in beforeFold)
        {
            if (HomoglyphMap.TryGetValue(ch, out var mapped))
            {
                folded.Append(mapped);
                lastWasSeparator = false;
                continue;
            }

            if (char.IsLetterOrDigit(ch))
            {
                folded.Append(ch);
                lastWasSeparator = false;
                continue;
            }

            // Any character that is neither mapped nor alphanumeric vanishes in compacted mode and
            // becomes one space in bounded mode, so "o'neil" gives "oneil" and "o neil".
            if (preserveWordBoundaries && !lastWasSeparator)
            {
                folded.Append(' ');
                lastWasSeparator = true;
            }
        }

        // Removes the single trailing space a final separator may have added.
        return preserveWordBoundaries ? folded.ToString().Trim() : folded.ToString();
    }
}
