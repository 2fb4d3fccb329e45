using System.Text.RegularExpressions;

namespace VelveNo.Core.Marketing;

/// <summary>
/// The title key carried in a waitlist signup's <c>source</c> tag. The canonical demand
/// surface (interest-in-titles.html) stamps <c>source="waitlist-&lt;titleKey&gt;"</c>
/// (TitleData.js: interestLinkFor / interestSourceOf) — this is the one place the server
/// parses that tag, shared by the publish gate, the notify dispatch, and the per-title
/// list, so a published title's waitlist can be matched without a fragile endpoint/regex
/// pair on every call site.
/// </summary>
public static partial class WaitlistSource
{
    public const string Prefix = "waitlist-";

    /// <summary>
    /// Storage bound for a parsed title key, mirroring the titleKey / fromTitleKey ceiling
    /// the geocoded endpoints accept (Location.cs). A genuine key is always far shorter;
    /// the bound only keeps a crafted <c>source="waitlist-&lt;long&gt;"</c> value from being
    /// persisted onto a signup — a stored one becomes the stat-card key a title has to
    /// satisfy and the grouping key an admin sees.
    /// </summary>
    public const int TitleKeyMaxLength = 40;

    /// <summary>
    /// Resolves a <c>waitlist-&lt;titleKey&gt;</c> tag to its title key, or returns false
    /// for anything else (a homepage signup, the plugin's <c>source=plugin</c>, or a value
    /// that parses to an empty or structurally invalid key). Case-insensitive on the prefix
    /// and the key.
    /// </summary>
    public static bool TryGetTitleKey(string? source, out string titleKey)
    {
        titleKey = string.Empty;
        // The prefix match ignores case, so "Waitlist-Foo" is accepted and yields "foo".
        if (source is null || !source.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The key is lowercased before validation, which is how the pattern's lowercase-only
        // classes end up accepting mixed-case keys.
        var key = source[Prefix.Length..].Trim().ToLowerInvariant();

        // The same key grammar the rest of the geocoded admin action endpoints use
        // (Location.cs titleKey) — including the leading-alphanumeric rule, so a
        // d<disc>-<storyline>-<hash> PublishedReadThrough key round-trips cleanly. That
        // key is compact (d<disc>-... ≤ ~25 chars), well under the first-matched title
        // path's 40-char reservation cap; a key a client doesn't know is just one with no
        // demand signups, not a failure.
        if (!TitleKeyPattern().IsMatch(key))
        {
            return false;
        }

        titleKey = key;
        return true;
    }

    /// <summary>
    /// The key must start with a letter or digit and may then contain only letters, digits and
    /// hyphens, up to 40 characters in total, which matches TitleKeyMaxLength. An empty key or an
    /// over-length key returns false, and nothing is ever truncated.
    /// </summary>
    [GeneratedRegex(@"^[a-z0-9][a-z0-9-]{0,39}$")]
    private static partial Regex TitleKeyPattern();
}
