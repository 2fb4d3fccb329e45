namespace VelveNo.Core.Moderation;

/// <summary>
/// A denylist entry: the term, and how it should be matched against a normalized name.
/// </summary>
/// <param name="Term">The term stored in normalized form matching the rule's settings — already lowercased and accent- and homoglyph-folded for the Latin-script matching the current rules apply. An entry is authored once, not once per spelling: the normalizer already folds the attempts that match, just written in a different script, back to the same normalized form the term is stored in — a re-encoded accent (<c>é</c> two ways), fullwidth spacing (<c>ｓｈｉｔ</c>), a compatibility ligature (<c>ﬁｓｈ</c>), or a look-alike from another script (a Cyrillic <c>е</c> instead of a Latin one) all normalize away before matching. The same normalization applies to the candidate. A rule that switched to a script the normalizer doesn't fold (a CJK name rule, say) would need its own match path rather than this same one. The normalizer folds heavily — that's the deliberate trade against evasion: blocking a reasonable-sounding name occasionally costs a near-miss, while letting through an impersonator's name fails a core product promise.</param>
/// <param name="Mode">How <see cref="Term"/> is compared once both names have been normalized the same way — a substring anywhere, or only a whole space-separated word.</param>
public readonly record struct DenylistEntry(string Term, DenylistMatchMode Mode);
